/*
 * Describes four output channels, info, warning, error and secret, each taking any object.
 */
namespace TalroNix.OnePassword
{
	interface IConsoleWriter
	{
		void Info(object content);
		void Warning(object content);
		void Error(object content);
		void Secret(object content);
	}
}
