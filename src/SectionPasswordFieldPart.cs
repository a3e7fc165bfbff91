/*
 * Section field for passwords that reads and writes the secret in the field JSON "v" and tracks
 * whether it is shown in clear. Whether it may be revealed or generated is fixed at construction.
 * A field that cannot be revealed yields no clipboard value.
 */
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal class SectionPasswordFieldPart : SectionTextFieldPart, IPassword
	{
		public bool CanReveal { get; }

		public bool CanGenerate { get; }

		public bool IsRevealed
		{
			get { return _IsRevealed; }
			set
			{
				if (_IsRevealed != value)
				{
					_IsRevealed = value;
					OnPropertyChanged(_IsRevealedChangedEventArgs);
				}
			}
		}
		private bool _IsRevealed;
		private static readonly PropertyChangedEventArgs _IsRevealedChangedEventArgs = new PropertyChangedEventArgs("IsRevealed");

		public string Password
		{
			get { return Json.GetString(FieldJson, "v", null) ?? ""; }
			set
			{
				// Password never returns null, so assigning null always passes this check and
				// stores an empty string.
				if (Password != value)
				{
					if (value != null)
					{
						FieldJson["v"] = value;
					}
					else
					{
						FieldJson["v"] = "";
					}
					OnPropertyChanged(_PasswordChangedEventArgs);
				}
			}
		}
		private static readonly PropertyChangedEventArgs _PasswordChangedEventArgs = new PropertyChangedEventArgs("Password");
		private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

		public SectionPasswordFieldPart(SectionPart sectionPart, JObject fieldJson, bool canReveal, bool canGenerate) : base(sectionPart, fieldJson)
		{
			AccessibleLabelName = "password";
			AccessibleValueName = "password";
			CanReveal = canReveal;
			CanGenerate = canGenerate;
		}

		/// <summary>
		/// Only the reveal permission is checked here; the copied text itself comes from the
		/// inherited filtered Text.
		/// </summary>
		public override string ValueForClipboard => CanReveal ? base.ValueForClipboard : null;
	}
}
