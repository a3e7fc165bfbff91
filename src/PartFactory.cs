using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {
	/// <summary>
	///		Constructs UI wrappers of DeviceData based on the Json value of a field.
	/// </summary>
	internal sealed class PartFactory {
		/// <summary>
		///		can believe the data "shows" reveal
		/// </summary>
		readonly bool CanReveal;

		/// <summary>
		///		Included as a parameter for menu field part.
		/// </summary>
		readonly ScreenCategory Category;

		public PartFactory(bool canReveal, ScreenCategory category) {
			CanReveal = canReveal;
			Category = category;
		}

		/// <summary>
		///		Never returns null.
		/// </summary>
		public SectionFieldPart Create(JObject json, SectionPart sectionPart) {
			// Dispatches on the field kind "k"; unknown kinds get UnsupportedFieldPart, so the
			// result is never null.
			switch (Json.GetString(json, "k")) {
				case "concealed":
					// Checked before the password case, so concealed fields whose name starts with
					// "TOTP_" become TOTP parts.
					if (Json.GetString(json, "n")?.StartsWith("TOTP_") == true) {
						return new SectionTotpFieldPart(sectionPart, json, CanReveal);
					}
					// Only an explicit "off" excludes generation; a missing "a" or "generate"
					// counts as included.
					bool includes = Json.GetString(json["a"] as JObject, "generate") != "off";
					return new SectionPasswordFieldPart(sectionPart, json, CanReveal, includes);
				case "address":
					return new SectionAddressFieldPart(sectionPart, json);
				case "date":
					return new SectionDateFieldPart(sectionPart, json);
				case "monthYear":
					return new SectionMonthYearFieldPart(sectionPart, json);
				case "URL":
					return new SectionUrlFieldPart(sectionPart, json);
				case "email":
					return new SectionEmailFieldPart(sectionPart, json);
				case "phone":
					return new SectionPhoneFieldPart(sectionPart, json);
				case "string":
					return new SectionTextFieldPart(sectionPart, json);
				case "reference":
					// The item is null when no screen item has that uuid.
					var item = App.Current.Workspace.Screen.FindItemsByUuid(Json.GetString(json, "v")).FirstOrDefault();
					return new SectionReferenceFieldPart(sectionPart, json, item);
				case "menu":
				case "cctype":
				case "gender":
					return new SectionMenuFieldPart(sectionPart, json, Category);
				default:
					return new UnsupportedFieldPart(sectionPart, json);
			}
		}
	}
}
