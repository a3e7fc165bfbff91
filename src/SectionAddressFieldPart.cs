/*
 * An address field whose value "v" is a nested JSON object with street, city, state, country and
 * zip keys. Each component property goes through shared get/set helpers. Any change notifies that
 * component plus the derived AddressText and ValueForClipboard. AddressText builds up to three
 * trimmed lines, skipping empty pieces, and expands a recognised country code into its region
 * display name.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
namespace TalroNix.OnePassword {
  internal sealed class SectionAddressFieldPart : SectionFieldPart, IHaveValueForClipboard {
    private static readonly PropertyChangedEventArgs _StreetChangedEventArgs = new PropertyChangedEventArgs("Street");

    public string Street { get => GetAddressValue("street"); set => SetAddressValue("street", value, _StreetChangedEventArgs); }

    private static readonly PropertyChangedEventArgs _CityChangedEventArgs = new PropertyChangedEventArgs("City");

    public string City { get => GetAddressValue("city"); set => SetAddressValue("city", value, _CityChangedEventArgs); }

    private static readonly PropertyChangedEventArgs _StateChangedEventArgs = new PropertyChangedEventArgs("State");

    public string State { get => GetAddressValue("state"); set => SetAddressValue("state", value, _StateChangedEventArgs); }

    private static readonly PropertyChangedEventArgs _CountryChangedEventArgs = new PropertyChangedEventArgs("Country");

    public string Country { get => GetAddressValue("country"); set => SetAddressValue("country", value, _CountryChangedEventArgs); }

    private static readonly PropertyChangedEventArgs _ZipChangedEventArgs = new PropertyChangedEventArgs("Zip");

    public string Zip { get => GetAddressValue("zip"); set => SetAddressValue("zip", value, _ZipChangedEventArgs); }

    private static readonly PropertyChangedEventArgs _AddressTextChangedEventArgs = new PropertyChangedEventArgs("AddressText");

    /// <summary>
    /// Example: street "1 Main St ", city "Springfield", state "", zip "12345" and country "us"
    /// give "1 Main St", then "Springfield 12345", then the region name, which is "United States"
    /// under an English UI culture.
    /// </summary>
    public string AddressText {
      get => string.Join(Environment.NewLine, new[] {
        Street?.Trim(),
        string.Join(" ", new[] { City?.Trim(), State?.Trim(), Zip?.Trim() }.Where(x => !string.IsNullOrEmpty(x))),
        ExpandCountryName(Country?.Trim())
      }.Where(x => !string.IsNullOrEmpty(x)));
    }

    private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

    public string ValueForClipboard { get => AddressText; }

    public SectionAddressFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson) {
    }

    /// <summary>
    /// "as JObject" yields null when "v" is missing or not an object, and that null is passed on to
    /// Json.GetString.
    /// </summary>
    private string GetAddressValue(string key) => Json.GetString(FieldJson["v"] as JObject, key, null);

    private void SetAddressValue(string key, string value, PropertyChangedEventArgs e) {
      // Creates the "v" object when it is absent; a non-object "v", such as a plain string, is
      // replaced and its old content is lost.
      if (!(FieldJson["v"] is JObject json)) {
        json = new JObject();
        FieldJson["v"] = json;
      }
      if (Json.GetString(json, key, null) != value) {
        // Null is stored as "", and the three notifications fire only when the stored value
        // differs.
        json[key] = value ?? "";
        OnPropertyChanged(e);
        OnPropertyChanged(_AddressTextChangedEventArgs);
        OnPropertyChanged(_ValueForClipboardChangedEventArgs);
      }
    }

    /// <summary>
    /// RegionInfo throws for codes it does not recognise. The catch returns the code unchanged, so
    /// "XX" stays "XX", and null or empty input is returned as is.
    /// </summary>
    private string ExpandCountryName(string code) {
      try {
        if (!string.IsNullOrEmpty(code)) {
          return new RegionInfo(code)?.DisplayName;
        }
      } catch {
        // nop
      }
      return code;
    }
  }
}
