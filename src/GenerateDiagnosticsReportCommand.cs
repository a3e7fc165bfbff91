/*
 * A command that, when run, saves a diagnostics report to a file.
 */
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    sealed class GenerateDiagnosticsReportCommand : AsyncCommandBase
    {
        protected override Task ExecuteAsync() => new DiagnosticsWriter().SaveToFileAsync();
    }
}
