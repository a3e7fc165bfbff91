/*
 * Declares the P/Invoke binding for opening a process's access token through advapi32.dll.
 */
using System;
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword.WinApi
{
  /// <summary>
  /// Advapi32.dll
  /// </summary>
  internal static class Advapi32
  {
    private const string DllName = "advapi32.dll";

    /// <summary>
    /// When this returns false, Marshal.GetLastWin32Error gives the cause.
    /// </summary>
    [DllImport(DllName, SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
  }
}
