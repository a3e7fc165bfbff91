/*
 * Password value with reveal state and flags for revealing and generating.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public interface IPassword {
		bool CanReveal { get; }
		bool CanGenerate { get; }
		bool IsRevealed { get; set; }
		string Password { get; set; }
	}
}
