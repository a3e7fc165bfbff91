using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal class SectionUrlFieldPart : SectionTextFieldPart
	{
		public virtual string SafeUrl => UrlTools.GetSafeUrl(Text, "https://");
		private static readonly PropertyChangedEventArgs _SafeUrlChangedEventArgs = new PropertyChangedEventArgs("SafeUrl");

		public string UnsafeUrl => Text != SafeUrl ? $"({Text})" : null;
		private static readonly PropertyChangedEventArgs _UnsafeUrlChangedEventArgs = new PropertyChangedEventArgs("UnsafeUrl");

		public SectionUrlFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson)
		{
			AccessibleLabelName = "website";
			AccessibleValueName = "web address";
		}

		protected override void OnTextChanged()
		{
			base.OnTextChanged();
			OnPropertyChanged(_SafeUrlChangedEventArgs);
			OnPropertyChanged(_UnsafeUrlChangedEventArgs);
		}

		/// <summary>
		/// Falls back to the raw text when no safe address can be made.
		/// </summary>
		public override string ValueForClipboard => FilterForClipboard(SafeUrl ?? Text);
	}
}
