/*
 * Shows a diagnostics page listing the application's event log entries in a standalone window.
 * ActivateAsync reuses any open window already showing a NerdPage, or creates and shows a new one
 * titled after the app, then brings it to the front. The grid fills when the page loads and again
 * whenever the refresh button is pressed, and the two log buttons each hand their work to a new
 * LogExporter.
 */
namespace TalroNix.OnePassword.UI
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;

    using TalroNix.OnePassword.Framework;

    /// <summary>
    ///     The page that allows us to browse the lovely internals.
    /// </summary>
    public sealed partial class NerdPage : Page
    {
        #region Properties

        internal Config Config => Singleton<Config>.One;

        #endregion

        public NerdPage()
        {
            this.InitializeComponent();
        }

        public static async Task ActivateAsync()
        {
            // Only windows whose content is already a NerdPage match, so at most one diagnostics
            // window is reused rather than a duplicate being opened.
            var window = Application.Current.Windows.Cast<Window>().Where(w => w.Content is NerdPage).FirstOrDefault();

            if (window == null)
            {
                window = new Window
                {
                    Title = App.Current.Title
                };

                window.Show();
            }

            // A window found above already holds a NerdPage, so this only fills the freshly
            // created window.
            if (window.Content == null)
            {
                window.Content = new NerdPage();
            }

            window.Activate();

            // Yielding lets the method be awaited as a task even though every step before it runs
            // synchronously.
            await Task.Yield();
        }

        #region Page Refresh Methods

        /// <summary>
        ///     Gets all the current information and displays it.
        /// </summary>
        void Refresh()
        {
            // Event Log
            this.EventLogGrid.ItemsSource = App.Current.EventLog.Entries.Cast<EventLogEntry>().Select(entry => entry).Reverse();
            // Setting SortDirection on a DataGrid column only shows the header arrow; the
            // descending order itself comes from the Reverse call above.
            this.EventLogTimeColumn.SortDirection = System.ComponentModel.ListSortDirection.Descending;
        }

        #endregion

        #region Event Handlers

        async void LogSave_Click(object sender, RoutedEventArgs e)
        {
            await new LogExporter().SaveToFileAsync();
        }

        void LogCopy_Click(object sender, RoutedEventArgs e)
        {
            new LogExporter().CopyToClipboard();
        } // LogCopy_Click

        /// <summary>
        ///     Called when the page is loaded.
        /// </summary>
        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid has no source until this first Refresh runs.
            this.Refresh();
        } // Page_Loaded

        void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            this.Refresh();
        } // RefreshButton_Click

        #endregion Event Handlers
    } // NerdPage
} // OnePassword.UI
