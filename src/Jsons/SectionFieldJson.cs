/*
 * Converts one section field between a SectionFieldRam and its compact JSON form, where "k" holds
 * the kind, "n" the name, "t" the title, "v" the value and "a" an optional attribute object. The
 * kind decides, through GetExpectedValueType, what shape the value takes: a string, a long, an
 * address object, or, for unrecognised kinds, the whole field kept as raw JSON text. Load must set
 * Kind before it reads the value, and Save relies on the same mapping, so the three kind helpers
 * must stay in step with each other.
 */
namespace TalroNix.OnePassword.Jsons
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using OnePassword;
    using OnePassword.Framework;
    using OnePassword.Rams;

    public static class SectionFieldJson
    {
        /// <summary>
        /// These short constants are JSON key names; several share a name with a local variable
        /// below, which is why the code sometimes reaches the constant through its full type name.
        /// </summary>
        private const string k = "k";
        private const string n = "n";
        private const string t = "t";
        private const string a = "a";

        private const string guarded = "guarded";
        private const string yes = "yes";
        private const string clipboardFilter = "clipboardFilter";
        private const string multiline = "multiline";
        private const string generate = "generate";
        private const string off = "off";
        private const string inputTraits = "inputTraits";
        private const string keyboard = "keyboard";
        private const string autocorrection = "autocorrection";
        private const string autocapitalization = "autocapitalization";

        private const string street = "street";
        private const string city = "city";
        private const string country = "country";
        private const string zip = "zip";
        private const string state = "state";

        private const string v = "v";

        /// <summary>
        /// Kind spellings as they appear in "k"; "URL" is upper-case and matching is exact.
        /// </summary>
        private const string String = "string";
        private const string Concealed = "concealed";
        private const string Url = "URL";
        private const string Email = "email";
        private const string Phone = "phone";
        private const string Menu = "menu";
        private const string CreditCardType = "cctype";
        private const string Gender = "gender";
        private const string Date = "date";
        private const string MonthYear = "monthYear";
        private const string Address = "address";
        private const string Reference = "reference";

        public static SectionFieldRam Load(this SectionFieldRam ram, JObject json)
        {
            ram.Kind = GetKindFromString(json.GetString(k));
            ram.Name = json.GetString(n);
            ram.Title = json.GetString(t);

            JObject a;
            // The local a shadows the constant of the same name, so the key is written out as a
            // literal here.
            if ((a = json["a"] as JObject) != null)
            {
                // Flags are true only for the exact string "yes", or "off" for generate; any other
                // value or a missing key reads as false.
                ram.IsGuarded = a.GetString(guarded) == yes;
                ram.ClipboardFilter = a.GetString(clipboardFilter);
                ram.IsMultiline = a.GetString(multiline) == yes;
                ram.NoGenerate = a.GetString(generate) == off;

                JObject inputTraits;
                // The local inputTraits hides the constant, so the key is reached through the
                // fully qualified class name, as are the three keys read inside.
                if ((inputTraits = a[OnePassword.Jsons.SectionFieldJson.inputTraits] as JObject) != null)
                {
                    ram.Keyboard = inputTraits.GetString(OnePassword.Jsons.SectionFieldJson.keyboard);
                    ram.AutoCorrection = inputTraits.GetString(OnePassword.Jsons.SectionFieldJson.autocorrection) == yes;
                    ram.AutoCapitalization = inputTraits.GetString(OnePassword.Jsons.SectionFieldJson.autocapitalization);
                }
            }

            // Kind was set above, so the value can now be read in the shape that kind expects.
            var type = GetExpectedValueType(ram);

            if (type == typeof(string))
            {
                ram.Value = json.GetString(v);
            }
            else if (type == typeof(long))
            {
                // A missing date or month-year value reads as 0; Save treats 0 as absent, so the
                // two are interchangeable.
                ram.Value = json.GetLong(v) ?? 0;
            }
            else if (type == typeof(AddressRam))
            {
                JObject address;

                // When "v" is absent or not an object, Value is left untouched rather than
                // cleared.
                if ((address = json[v] as JObject) != null)
                {
                    ram.Value = new AddressRam
                    {
                        Street = address.GetString(street),
                        City = address.GetString(city),
                        Country = address.GetString(country),
                        Zip = address.GetString(zip),
                        State = address.GetString(state),
                    };
                }
            }
            else
            {
                // For an unrecognised kind the entire field object, not just "v", is kept as
                // compact text, so Save can give it back as it came.
                ram.Value = json.ToString(Formatting.None);
            }

            return ram;
        }

        public static JObject Save(this SectionFieldRam ram, JObject json = null)
        {
            json = json ?? new JObject();

            var type = GetExpectedValueType(ram);

            if (type == typeof(string))
            {
                // A non-string Value, including null, removes the key instead of writing a value
                // of the wrong type.
                if (ram.Value is string)
                {
                    json[v] = (string)ram.Value;
                }
                else
                {
                    json.Remove(v);
                }
            }
            else if (type == typeof(long))
            {
                var longValue = ram.Value as long?;

                // Zero is dropped rather than written; for example a Date of 0 saves with no "v"
                // and loads back as 0.
                if (longValue.HasValue && longValue.Value != 0)
                {
                    json[v] = longValue;
                }
                else
                {
                    json.Remove(v);
                }
            }
            else if (type == typeof(AddressRam))
            {
                AddressRam address;

                if ((address = ram.Value as AddressRam) != null)
                {
                    // Every address part is written, with null as an empty string, so the object
                    // always carries all five keys.
                    json[v] = new JObject
                    {
                        [street] = address.Street ?? "",
                        [city] = address.City ?? "",
                        [country] = address.Country ?? "",
                        [zip] = address.Zip ?? "",
                        [state] = address.State ?? "",
                    };
                }
                else
                {
                    json.Remove(v);
                }
            }
            else
            {
                // Unknown kinds skip everything below: the text kept by Load is parsed and
                // returned in place of json, so k, n, t and a are not written from the ram.
                return Json.TryParse(ram.Value as string);
            }

            json[k] = GetStringFromKind(ram.Kind) ?? "";
            json[n] = ram.Name ?? "";
            json[t] = ram.Title ?? "";

            // inputTraits is worked out first because it feeds anyTraits; a true AutoCorrection or
            // a non-empty keyboard or capitalization value needs the nested object.
            var inputTraits = (ram.AutoCorrection == true || !ram.Keyboard.IsNullOrEmpty() || !ram.AutoCapitalization.IsNullOrEmpty());
            var anyTraits = (inputTraits || ram.IsGuarded == true || ram.IsMultiline == true || ram.NoGenerate == true || !ram.ClipboardFilter.IsNullOrEmpty());

            // The attribute object is built only when something in it would be set; flags that are
            // not true are left out, matching Load, which reads their absence as false.
            if (anyTraits)
            {
                var a = new JObject();

                if (ram.IsGuarded == true) {
                    a[guarded] = yes;
                }

                if (ram.IsMultiline == true) {
                    a[multiline] = yes;
                }

                if (ram.NoGenerate == true) {
                    a[generate] = off;
                }

                if (!ram.ClipboardFilter.IsNullOrEmpty()) {
                    a[clipboardFilter] = ram.ClipboardFilter;
                }

                if (inputTraits)
                {
                    var db = new JObject();

                    if (ram.AutoCorrection == true) {
                        db[autocorrection] = yes;
                    }

                    if (!ram.AutoCapitalization.IsNullOrEmpty()) {
                        db[autocapitalization] = ram.AutoCapitalization;
                    }

                    if (!ram.Keyboard.IsNullOrEmpty()) {
                        db[keyboard] = ram.Keyboard;
                    }

                    // As in Load, the fully qualified names reach the constants that the locals
                    // inputTraits and a hide.
                    a[OnePassword.Jsons.SectionFieldJson.inputTraits] = db;
                }

                json[OnePassword.Jsons.SectionFieldJson.a] = a;
            }

            return json;
        }

        /// <summary>
        /// Maps the "k" string to a kind; null and any unlisted spelling give Unknown, which sends
        /// both Load and Save down the raw-text path.
        /// </summary>
        private static SectionFieldKinds GetKindFromString(string k)
        {
            switch (k)
            {
                case SectionFieldJson.String: return SectionFieldKinds.String;
                case SectionFieldJson.Concealed: return SectionFieldKinds.Concealed;
                case SectionFieldJson.Url: return SectionFieldKinds.Url;
                case SectionFieldJson.Email: return SectionFieldKinds.Email;
                case SectionFieldJson.Phone: return SectionFieldKinds.Phone;
                case SectionFieldJson.Menu: return SectionFieldKinds.Menu;
                case SectionFieldJson.CreditCardType: return SectionFieldKinds.CreditCardType;
                case SectionFieldJson.Gender: return SectionFieldKinds.Gender;
                case SectionFieldJson.Date: return SectionFieldKinds.Date;
                case SectionFieldJson.MonthYear: return SectionFieldKinds.MonthYear;
                case SectionFieldJson.Address: return SectionFieldKinds.Address;
                case SectionFieldJson.Reference: return SectionFieldKinds.Reference;
                default: return SectionFieldKinds.Unknown;
            }
        }

        /// <summary>
        /// Inverse of GetKindFromString for the twelve named kinds; any other kind gives null.
        /// </summary>
        private static string GetStringFromKind(SectionFieldKinds kind)
        {
            switch (kind)
            {
                case SectionFieldKinds.String: return SectionFieldJson.String;
                case SectionFieldKinds.Concealed: return SectionFieldJson.Concealed;
                case SectionFieldKinds.Url: return SectionFieldJson.Url;
                case SectionFieldKinds.Email: return SectionFieldJson.Email;
                case SectionFieldKinds.Phone: return SectionFieldJson.Phone;
                case SectionFieldKinds.Menu: return SectionFieldJson.Menu;
                case SectionFieldKinds.CreditCardType: return SectionFieldJson.CreditCardType;
                case SectionFieldKinds.Gender: return SectionFieldJson.Gender;
                case SectionFieldKinds.Date: return SectionFieldJson.Date;
                case SectionFieldKinds.MonthYear: return SectionFieldJson.MonthYear;
                case SectionFieldKinds.Address: return SectionFieldJson.Address;
                case SectionFieldKinds.Reference: return SectionFieldJson.Reference;
                default: return null;
            }
        }

        /// <summary>
        /// Picks the type the value is stored as: the eight text-like kinds use string, Date and
        /// MonthYear use long, Address uses AddressRam, and null marks a kind with no known shape.
        /// </summary>
        private static Type GetExpectedValueType(SectionFieldRam ram)
        {
            switch (ram.Kind)
            {
                case SectionFieldKinds.String:
                case SectionFieldKinds.Concealed:
                case SectionFieldKinds.Url:
                case SectionFieldKinds.Email:
                case SectionFieldKinds.Phone:
                case SectionFieldKinds.Menu:
                case SectionFieldKinds.CreditCardType:
                case SectionFieldKinds.Gender:
                    return typeof(string);
                case SectionFieldKinds.Date:
                case SectionFieldKinds.MonthYear:
                    return typeof(long);
                case SectionFieldKinds.Address:
                    return typeof(AddressRam);
                default:
                    return null;
            }
        }
    }
}
