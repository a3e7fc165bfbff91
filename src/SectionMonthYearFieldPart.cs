/*
 * Edits a month-and-year section field, stored in the field JSON "v" as a yyyymm number and shown
 * as MM/yyyy text. The MonthYear setter keeps whatever text was typed. It removes "v" for blank
 * input and rewrites "v" only when the text matches one of the accepted patterns. RefreshFromJson
 * goes the other way and rebuilds the display text from the stored number.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class SectionMonthYearFieldPart : SectionFieldPart, IHaveValueForClipboard
	{
		public string MonthYear
		{
			get { return _DisplayValue; }
			set
			{
				_DisplayValue = value;

				if (string.IsNullOrWhiteSpace(_DisplayValue)) // Empty value removes the field property
				{
					FieldJson.Remove("v");

					OnPropertyChanged(_MonthYearChangedEventArgs);
					OnPropertyChanged(_ValueForClipboardChangedEventArgs);
				}
				else if (DateTimeOffset.TryParseExact(_DisplayValue, Formats, null, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out var parsed))
				{
					// Example: "3/24" parses as March 2024 and is stored as 2024 * 100 + 3 =
					// 202403.
					FieldJson["v"] = parsed.Year * 100 + parsed.Month;

					OnPropertyChanged(_MonthYearChangedEventArgs);
					OnPropertyChanged(_ValueForClipboardChangedEventArgs);
				}

				// If the new value fails to parse, leave the existing value untouched until the user changes the entry
			}
		}
		private string _DisplayValue;
		private static readonly PropertyChangedEventArgs _MonthYearChangedEventArgs = new PropertyChangedEventArgs("MonthYear");
		private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

		/// <summary>
		/// The parse passes a null provider, so month names and the "/" date separator follow the
		/// current culture.
		/// </summary>
		private static string[] Formats = new string[]
		{
			"M/yy",
			"M/yyyy",
			"MM/yy",
			"MM/yyyy",
			"MMM/yy",
			"MMM/yyyy",
			"MMMM/yy",
			"MMMM/yyyy",
			"M yy",
			"M yyyy",
			"MM yy",
			"MM yyyy",
			"MMM yy",
			"MMM yyyy",
			"MMMM yy",
			"MMMM yyyy",
		};

		public SectionMonthYearFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson)
		{
			// Appends a spoken hint of the expected format to the inherited accessible name.
			AccessibleValueName = AccessibleValueName + " m m/yyyy";
			RefreshFromJson();
		}

		public void RefreshFromJson()
		{
			var s = Json.GetString(FieldJson, "v", null);
			// Example: 202403 matches "yyyyMM" and is shown as "03/2024". A missing or unparseable
			// value clears the display text instead.
			if (DateTimeOffset.TryParseExact(s, new string[] { "yyyyMM", "yyMM" }, null, DateTimeStyles.AssumeUniversal, out var parsed))
			{
				_DisplayValue = string.Format("{0:d2}/{1:d4}", parsed.Month, parsed.Year);
			}
			else
			{
				_DisplayValue = null;
			}

			OnPropertyChanged(_MonthYearChangedEventArgs);
			OnPropertyChanged(_ValueForClipboardChangedEventArgs);
		}

		public override string ToString()
		{
			return MonthYear?.ToString();
		}

		public string ValueForClipboard => MonthYear;
	}
}
