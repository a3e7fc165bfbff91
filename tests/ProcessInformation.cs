// Test stand-in for the program's ProcessInformation (which needs WPF to load the process icon):
// only the member that the linked browser connection reads.
namespace TalroNix.OnePassword
{
    sealed class ProcessInformation
    {
        public string ProcessName => "browser";
    }
}
