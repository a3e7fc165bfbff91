/*
 * Imports one Windows Error Reporting call excluding an executable from reporting; zero means
 * success.
 */
using System.Runtime.InteropServices;

namespace TalroNix.OnePassword
{
    public static class Wer
    {
         [DllImport("wer", CharSet = CharSet.Unicode)]
         public static extern int WerAddExcludedApplication(string pwzExeName, bool bAllUsers);
    }
}
