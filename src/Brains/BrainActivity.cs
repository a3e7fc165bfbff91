/*
 * Numbered actions: filling a login, identity, card or password, or saving a login.
 */
namespace TalroNix.OnePassword.Brains {
	public enum BrainActivity {
		FillLogin= 1,
		FillIdentity= 2,
		FillCreditCard= 3,
		FillPassword= 4,
		SaveLogin= 5
	}
}
