/*
 * Describes an object that draws itself into a WPF TextBlock.
 */
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
	interface IConsoleLineRenderer
	{
		void Render(TextBlock textBlock);
	}
}
