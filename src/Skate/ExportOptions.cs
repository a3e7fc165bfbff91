/*
 * Visible mirrors the export:visible setting, read only when Refresh is called; a missing setting
 * reads as false.
 */
using Microsoft.Extensions.Configuration;

namespace TalroNix.OnePassword.Skate
{
    internal sealed class ExportOptions
    {
        public bool Visible { get; set; }

        public void Refresh()
        {
            Visible = The.Configuration.GetValue<bool>("export:visible");
        }
    }
}
