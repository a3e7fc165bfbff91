// Test stand-in for the program's ProcessInformation (which needs WPF to load the process icon):
// only the members that the linked browser connection and session read.
namespace TalroNix.OnePassword
{
    sealed class ProcessInformation
    {
        public string ProcessName => "browser";
        public int ProcessId => 0;
        public string FileName => "browser.exe";
        public string Publisher => "Mozilla Corporation";
        public byte[] IconBytes => null;
    }
}
