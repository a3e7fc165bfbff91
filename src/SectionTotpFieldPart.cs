/*
 * One-time password field that stores its secret like a password field but cannot generate one. It
 * copies the code computed for the current time rather than the secret.
 */
using System;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class SectionTotpFieldPart : SectionPasswordFieldPart
	{
		public bool IsTotp => true;

		public SectionTotpFieldPart(SectionPart sectionPart, JObject fieldJson, bool canReveal) : base(sectionPart, fieldJson, canReveal, false)
		{
		}

		public override string ValueForClipboard => CanReveal ? Totp.Create(Password)?.GetValue(DateTimeOffset.Now, out var _) : null;
	}
}
