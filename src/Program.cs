using System;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// The start: runs App, whose constructor sets up settings, the database file name and the
    /// resources of App.xaml.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            new App().Run();
        }
    }
}
