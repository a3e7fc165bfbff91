using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace TalroNix.OnePassword
{
    internal static class DwmApi
    {
        private const string DllName = "dwmapi.dll";
        private const int DWM_BB_ENABLE = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        private struct DWM_BLURBEHIND
        {
            public int dwFlags;
            public bool fEnable;
            public IntPtr hRgnBlur;
            public bool fTransitionOnMaximized;
        }

        [DllImport(DllName)]
        private static extern int DwmEnableBlurBehindWindow(IntPtr hWnd, ref DWM_BLURBEHIND blurBehind);

        /// <summary>
        /// Lets the desktop composition blur what lies behind the window's transparent parts.
        /// Throws DllNotFoundException where there is no desktop composition library.
        /// </summary>
        public static void EnableBlur(Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).EnsureHandle();
            var blurBehind = new DWM_BLURBEHIND { dwFlags = DWM_BB_ENABLE, fEnable = true };
            int hresult = DwmEnableBlurBehindWindow(hwnd, ref blurBehind);
            if (hresult != 0)
            {
                The.Console.Warning($"DwmEnableBlurBehindWindow failed, hresult 0x{hresult:x8}");
                return;
            }

            // The window's own surface must be transparent for the blur to show through.
            if (HwndSource.FromHwnd(hwnd)?.CompositionTarget is HwndTarget target)
                target.BackgroundColor = Colors.Transparent;
        }
    }
}
