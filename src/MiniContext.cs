using System;

namespace TalroNix.OnePassword
{
	/// <summary>
	/// A subset of the full Context.
	/// </summary>
	internal sealed class MiniContext
	{
		public BrowserSession Browser { get; }
		public Uri BrowserUri { get; }
		public bool CanAutoFill { get; }

		public MiniContext(BrowserSession browser, string browserUrl, bool canAutoFill)
		{
			this.Browser = browser;
			this.CanAutoFill = canAutoFill;
			if (!Uri.TryCreate(browserUrl, UriKind.Absolute, out var uri))
			{
				// If this second parse also fails, TryCreate leaves uri null, so BrowserUri is
				// null.
				Uri.TryCreate("https://" + browserUrl, UriKind.Absolute, out uri);
			}

			this.BrowserUri = uri;
		}
	}
}
