/*
 * Describes an object that can bring up the console window.
 */
namespace TalroNix.OnePassword
{
	interface IConsoleWindow
	{
		void ShowWindow();
	}
}
