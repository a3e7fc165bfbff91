/*
 * What a caller supplies: browser session, context string, display context factory, item
 * activation callback and logins-by-default flag.
 */
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.Browsers;

namespace TalroNix.OnePassword.Desktop {
	internal interface IMiniCaller	{
		IBrowserSession Browser { get; }
		string Context { get;  }
		DisplayContext CreateDisplayContext();
		bool ItemActivated( Item item);
		bool ShowLoginsByDefault { get; }
	}
}
