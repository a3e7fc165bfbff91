/*
 * Holds a required screen account as a part whose value is announced accessibly as "account".
 */
using System;

namespace TalroNix.OnePassword {
	/// <summary>
	///		Displays and edits data.
	/// </summary>
	internal sealed class AccountPart : Part {
		public ScreenAccount Account { get; }

		public AccountPart(ScreenAccount account) {
			AccessibleValueName = "account";
			Account = account ?? throw new ArgumentNullException(nameof(account));
		}
	}
}
