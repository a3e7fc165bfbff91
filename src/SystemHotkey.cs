/*
 * Registers system-wide hotkeys against one hidden message-only window shared by all instances.
 * Each WM_HOTKEY message is routed to the handler stored under that hotkey's id. Each instance
 * takes the next id from a static counter, registers in its constructor and unregisters on
 * Dispose. When a handler declines a plain Ctrl hotkey, the keystroke is replayed to the
 * foreground window.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace TalroNix.OnePassword
{
	sealed class SystemHotkey : IDisposable
    {
		/// <summary>
		/// Modifier bits for flags, combined with bitwise OR; they match the modifier values
		/// RegisterHotKey expects.
		/// </summary>
		public const int Alt = 1, Control = 2, Shift = 4, Windows = 8;

        static readonly HwndSource HwndSource;
        /// <summary>
        /// Read by the message hook to find a handler by hotkey id; an entry exists only after
        /// registration reports success, and until Dispose.
        /// </summary>
        static readonly ConcurrentDictionary<int, Func<bool>> HandlerByHotkeyId = new ConcurrentDictionary<int, Func<bool>>();
        static ushort NextId;
        readonly ushort Id = NextId++;

        public SystemHotkey(OperationHistory operationHistory, uint flags, char ch, Func<bool> handle)
        {
            if (handle == null)
                throw new ArgumentNullException(nameof(handle));

            ushort virtualKey = User32.VkKeyScan(ch);

            string hotkeyRepresentation = $"{((flags & Control) != 0 ? "Ctrl+" : "")}{((flags & Alt) != 0 ? "Alt+" : "")}{ch.ToString()}";
            operationHistory.AddLine($"registering hotkey: {hotkeyRepresentation}, vk: {virtualKey}");
            bool TryRegisterHotKey(OperationHistory registerOperationHistory)
            {
                try
                {
                    if (!User32.RegisterHotKey(HwndSource.Handle, Id, flags, virtualKey))
                    {
                        registerOperationHistory.Add("failed RegisterHotKey", $"hresult: {Marshal.GetHRForLastWin32Error()}, flags: {flags}, vk: {virtualKey}, id: {Id}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    registerOperationHistory.Add("crash RegisterHotKey", $"flags: {flags}, vk: {virtualKey}, id: {Id}, crash: {ex}");
                }
                return true;
            }
            // On failure no handler is stored, so Dispose finds nothing to remove and skips
            // unregistering.
            if (!TryRegisterHotKey(operationHistory))
                return;

            HandlerByHotkeyId[Id] = () =>
            {
                // A true result consumes the hotkey; otherwise a plain Ctrl+key hotkey is passed
                // on to the foreground window.
                if (handle.Invoke())
                    return true;

                if (flags == Control)
                {
                    var operation = new OperationHistory("autofill");
                    operation.Add("ignore", $"{ch} key is used to autofill, but there were no active and connected browser. Injecting key back to the foreground window");
                    // Four key events, in order: Ctrl down, key down, Ctrl up, key up.
                    var inputs = new[]
                    {
                            new User32.INPUT { type = User32.SendInputEventType.InputKeyboard },
                            new User32.INPUT { type = User32.SendInputEventType.InputKeyboard },
                            new User32.INPUT { type = User32.SendInputEventType.InputKeyboard },
                            new User32.INPUT { type = User32.SendInputEventType.InputKeyboard }
                    };
                    inputs[0].mkhi.ki.wVk = 17 /* VK_CONTROL */;
                    inputs[1].mkhi.ki.wVk = virtualKey;
                    inputs[2].mkhi.ki.dwFlags = (uint)User32.INPUTFLAGS.KEYEVENTF_KEYUP;
                    inputs[2].mkhi.ki.wVk = 17 /* VK_CONTROL */;
                    inputs[3].mkhi.ki.dwFlags = (uint)User32.INPUTFLAGS.KEYEVENTF_KEYUP;
                    inputs[3].mkhi.ki.wVk = virtualKey;
                    // Unregistered while sending so the injected keystroke reaches the foreground
                    // window instead of firing this hotkey again; it is registered again
                    // afterwards.
                    UnregisterKey(operation);
                    // The high bit set means Ctrl is still held down. Only key down and key up are
                    // then sent, moved into the first two entries, and the user's own Ctrl stays
                    // down.
                    if ((User32.GetAsyncKeyState(17 /* VK_CONTROL */) & 0x8000) != 0)
                    {
                        inputs[0] = inputs[1];
                        inputs[1] = inputs[3];
                        User32.SendInput(inputs.Length - 2, inputs, Marshal.SizeOf<User32.INPUT>());
                    }
                    else
                    {
                        User32.SendInput(inputs.Length, inputs, Marshal.SizeOf<User32.INPUT>());
                    }
                    TryRegisterHotKey(operation);
                    operation.Flush();
                }

                // False leaves the WM_HOTKEY message marked unhandled.
                return false;
            };
        }

        public void Dispose()
        {
            if (HandlerByHotkeyId.TryRemove(Id, out Func<bool> _))
            {
                UnregisterKey(new OperationHistory("unregister key"));
            }
        }

        void UnregisterKey(OperationHistory operationHistory)
        {
            if (!User32.UnregisterHotKey(HwndSource.Handle, Id))
            {
                operationHistory.Add("error unregistering hotkey", $"hresult: {Marshal.GetHRForLastWin32Error()}, id: {Id}");
            }
        }

        static SystemHotkey()
        {
            // Created once, before any instance registers, so every hotkey shares one window
            // handle and message hook.
            HwndSource = new HwndSource(new HwndSourceParameters(nameof(SystemHotkey))
            {
                HwndSourceHook = HandleMessage,
                ParentWindow = new IntPtr(-3) /* HWND_MESSAGE */
            });
        }

        static IntPtr HandleMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // For WM_HOTKEY, wParam carries the id given to RegisterHotKey; ids with no stored
            // handler are left unhandled.
            if (msg == 786 /* WM_HOTKEY  */
                && HandlerByHotkeyId.TryGetValue(wParam.ToInt32(), out Func<bool> handle))
            {
                handled = handle();
            }
            return IntPtr.Zero;
        }
    }
}
