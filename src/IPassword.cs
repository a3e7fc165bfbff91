/*
 * Describes a password value with its reveal state and flags saying whether it can be revealed or
 * generated.
 */
namespace TalroNix.OnePassword
{
	interface IPassword
	{
		bool CanReveal { get; }
		bool CanGenerate { get; }
		bool IsRevealed { get; set; }
		string Password { get; set; }
	}
}
