/*
 * Sends synthetic input through User32 SendInput: a left click on a window, or a press of the
 * Enter key. The click moves the cursor onto the window, sends button down then up, and puts the
 * cursor back where it was.
 */
using TalroNix.OnePassword.UI.Controls;
using TalroNix.OnePassword.WinApi;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TalroNix.OnePassword.Framework
{
	public static class WindowExtensions
	{
		public static void ClickMouseInWindow(this Window window)
		{
			User32.POINT startCursor;
			User32.GetCursorPos(out startCursor);

			User32.RECT windowPos;
			User32.GetWindowRect(new WindowInteropHelper(window).Handle, out windowPos);

			// Move mouse
			User32.SetCursorPos((windowPos.X + windowPos.W) / 2, windowPos.Y);

			// Set up shared message structure
			User32.INPUT mouseEvent = new User32.INPUT();
			mouseEvent.type = User32.SendInputEventType.InputMouse;
			mouseEvent.mkhi.mi.dwFlags = User32.MouseEventFlags.LEFTDOWN;
			mouseEvent.mkhi.mi.dx = 0;
			mouseEvent.mkhi.mi.dy = 0;
			// SendInput needs the size of one INPUT structure, and the same size is used for both
			// events.
			int size = Marshal.SizeOf(mouseEvent);

			// Send click
			User32.SendInput(1u, ref mouseEvent, size);
			// The same structure is reused, and only the flag changes, to send the release.
			mouseEvent.mkhi.mi.dwFlags = User32.MouseEventFlags.LEFTUP;
			User32.SendInput(1u, ref mouseEvent, size);

			// Restore cursor
			User32.SetCursorPos(startCursor.X, startCursor.Y);
		}

		public static void PressEnterKey()
		{
			User32.INPUT message = new User32.INPUT();
			message.type = User32.SendInputEventType.InputKeyboard;
			message.mkhi.ki.wVk = 0x0D; //Enter virtual key code
			int size = Marshal.SizeOf(message);

			User32.SendInput(1u, ref message, size);
			// 0x002 is the Win32 key-up flag, so this second send releases the Enter key pressed
			// by the first.
			message.mkhi.ki.dwFlags = 0x002;
			User32.SendInput(1u, ref message, size);
		}
	}
}
