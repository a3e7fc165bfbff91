using System;

namespace TalroNix.OnePassword.ObjectModel {
  /// <summary>
  /// The concrete base class for Account parts.
  /// </summary>
  public sealed class AccountPart : Part {
    /// <summary>
    /// Never null, because the constructor throws ArgumentNullException for a null account.
    /// </summary>
    public Account Account { get; }

    public AccountPart(Account account) {
      Account = account ?? throw new ArgumentNullException(nameof(account));
    }
  }
}
