/*
 * Declares user32.dll entry points for display and monitor enumeration, window and cursor queries,
 * idle time, hotkeys and synthesized keyboard or mouse input, with the structs they marshal. Most
 * calls pass straight through to native code. The exception is one managed EnumDisplayMonitors
 * overload, which copies a RECT into unmanaged memory for the native call and frees it afterwards.
 * Structs with a cb or cbSize field must have it set to their marshalled size before the call.
 */
using System;
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword
{
    internal static class User32
    {
        /// <summary>
        /// Shared by every import so the library name is stated once.
        /// </summary>
        private const string user32_dll = "user32.dll";

        /// <summary>
        /// iDevNum is a zero-based index; enumeration ends when the call returns false. Set cb to
        /// the struct size first.
        /// </summary>
        [DllImport(user32_dll)]
        public static extern bool EnumDisplayDevices(
           char[] lpDevice,
           uint iDevNum,
           ref DISPLAY_DEVICE lpDisplayDevice,
           uint dwFlags);

        /// <summary>
        /// Set cbSize to Marshal.SizeOf of MONITORINFOEX so the native side fills the extended form
        /// with szDevice.
        /// </summary>
        [DllImport(user32_dll)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        [DllImport(user32_dll)]
        public static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

        /// <summary>
        /// SizeConst fixes each array's length so the struct marshals inline. Each array holds
        /// null-terminated text padded to full length.
        /// </summary>
        public struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] DeviceName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] DeviceString;
            public uint StateFlags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] DeviceID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] DeviceKey;
        }

        public struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] szDevice;
        }

        /// <summary>
        /// Called once per monitor during the enumeration; returning false stops it early.
        /// </summary>
        public delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, long dwData);

        /// <summary>
        /// Raw form: passing IntPtr.Zero as lprcClip enumerates every monitor without clipping.
        /// </summary>
        [DllImport(user32_dll)]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum,
            long dwData);

        /// <summary>
        /// Copies the clip rectangle into a freshly allocated unmanaged block, so fDeleteOld is
        /// false. The finally frees the block even if the callback throws.
        /// </summary>
        public static bool EnumDisplayMonitors(IntPtr hdc, RECT lprcClip, MonitorEnumDelegate lpfnEnum,
            long dwData)
        {
            IntPtr clip = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RECT)));
            try
            {
                Marshal.StructureToPtr(lprcClip, clip, false);
                return EnumDisplayMonitors(hdc, clip, lpfnEnum, dwData);
            }
            finally
            {
                Marshal.FreeHGlobal(clip);
            }
        }

        /// <summary>
        /// Set cbSize to 8 first. dwTime is the millisecond tick of the last input, so idle time is
        /// current tick minus dwTime.
        /// </summary>
        [DllImport(user32_dll)]
        public static extern bool GetLastInputInfo(out LASTINPUTINFO lastInputInfo);

        [StructLayout(LayoutKind.Sequential)]
        public struct LASTINPUTINFO {
            public int cbSize;
            public int dwTime;
        }

        [DllImport(user32_dll)]
        public static extern IntPtr GetForegroundWindow();

        [DllImport(user32_dll)]
        public static extern bool GetWindowRect([In] IntPtr hWnd, out RECT rect);

        /// <summary>
        /// Returns the thread id; the owning process id comes back through lpdwProcessId.
        /// </summary>
        [DllImport(user32_dll)]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        /// <summary>
        /// SetLastError lets failures be read via Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport(user32_dll, SetLastError = true)]
        public static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport(user32_dll, SetLastError = true)]
        public static extern bool SetCursorPos(int x, int y);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// id must be unique per window; release it with UnregisterHotKey using the same hWnd and
        /// id.
        /// </summary>
        [DllImport(user32_dll, SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport(user32_dll, SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Low byte is the virtual-key code and high byte the shift state. For example, 'A' gives
        /// 0x0141: key 0x41 with Shift. 0xFFFF means the current layout has no key for the
        /// character.
        /// </summary>
        [DllImport(user32_dll)]
        public static extern ushort VkKeyScan(char ch);

        /// <summary>
        /// cbSize must equal Marshal.SizeOf(typeof(INPUT)). The return is the count of events
        /// inserted.
        /// </summary>
        [DllImport(user32_dll, SetLastError = true)]
        public static extern uint SendInput(int nInputs, INPUT[] pInputs, int cbSize);

        /// <summary>
        /// A negative result (high bit set) means the key is down right now.
        /// </summary>
        [DllImport(user32_dll, SetLastError = true)]
        public static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Calling with nBuff 0 returns the layout count, so a correctly sized array can be passed
        /// next.
        /// </summary>
        [DllImport(user32_dll)]
        public static extern uint GetKeyboardLayoutList(int nBuff, [Out] IntPtr[] lpList);

        /// <summary>
        /// type selects which union member the native side reads.
        /// </summary>
        public struct INPUT
        {
            public SendInputEventType type;
            public MouseKeybdhardwareInputUnion mkhi;
        }
        /// <summary>
        /// All members start at offset zero, so the union takes the size of its largest member.
        /// This keeps INPUT sized as native code expects.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct MouseKeybdhardwareInputUnion
        {
            [FieldOffset(0)]
            public MouseInputData mi;
            [FieldOffset(0)]
            public KEYBDINPUT ki;
            [FieldOffset(0)]
            public HARDWAREINPUT hi;
        }

        /// <summary>
        /// ABSOLUTE makes dx and dy normalized screen coordinates rather than relative movement.
        /// </summary>
        [Flags]
        public enum MouseEventFlags : uint
        {
            MOVE = 0x0001,
            LEFTDOWN = 0x0002,
            LEFTUP = 0x0004,
            RIGHTDOWN = 0x0008,
            RIGHTUP = 0x0010,
            MIDDLEDOWN = 0x0020,
            MIDDLEUP = 0x0040,
            XDOWN = 0x0080,
            XUP = 0x0100,
            WHEEL = 0x0800,
            VIRTUALDESK = 0x4000,
            ABSOLUTE = 0x8000,
        }

        /// <summary>
        /// Without KEYEVENTF_KEYUP a keyboard event is a press. A keystroke is therefore two
        /// INPUTs, one with flags 0 and one with this flag.
        /// </summary>
        [Flags]
        public enum INPUTFLAGS : uint
        {
            KEYEVENTF_KEYUP = 0x0002,
        }

        public struct HARDWAREINPUT
        {
            public int uMsg;
            public short wParamL;
            public short wParamH;
        }
        public struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }
        public struct MouseInputData
        {
            public int dx;
            public int dy;
            /// <summary>
            /// Carries the wheel delta when WHEEL is set.
            /// </summary>
            public uint mouseData;
            public MouseEventFlags dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }
        public enum SendInputEventType
        {
            InputMouse,
            InputKeyboard,
            InputHardware
        }
        /// <summary>
        /// Right and Bottom lie one past the edge. Left 0 and Right 1920 means width 1920.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        /// <summary>
        /// Mirrors the structure carried by WM_GETMINMAXINFO.
        /// </summary>
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }
    }
}
