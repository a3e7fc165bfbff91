/*
 * A form for creating a local vault. It builds its view model with the starting folder and copies
 * both password boxes into it on every change, because the password is read from the PasswordBox
 * here rather than bound. A dialog lets the user pick a folder. OK disables the whole control
 * while the view model tries to create the vault, re-enables it on failure, and on success clears
 * the flyout through the host window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TalroNix.OnePassword
{
    partial class CreateLocalVaultView : UserControl
    {
        readonly CreateLocalVaultViewModel ViewModel;

        public CreateLocalVaultView(string path)
        {
            InitializeComponent();

            this.ViewModel = new CreateLocalVaultViewModel
            {
                Folder = path
            };

            DataContext = ViewModel;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus is queued at Background priority, so it runs after the pending loading and
            // layout work.
            _ = Dispatcher.InvokeAsync(() => TitleTextBox.Focus(), DispatcherPriority.Background);
        }

        void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                SelectedPath = ViewModel.Folder,
            };

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ViewModel.Folder = dlg.SelectedPath;

                // Queued at Background priority after the new Folder is set. It puts the caret at
                // the end and scrolls fully right, so the tail of a long path is the visible part.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    FolderTextBox.Select(ViewModel.Folder.Length, 0);
                    FolderTextBox.CaretIndex = ViewModel.Folder.Length;
                    FolderTextBox.ScrollToHorizontalOffset(double.PositiveInfinity);
                }, DispatcherPriority.Background);
            }
        }

        void PasswordBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                ViewModel.Password1 = passwordBox.Password;
            }
        }

        void PasswordBox2_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                ViewModel.Password2 = passwordBox.Password;
            }
        }

        async void OkButton_ClickAsync(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;

            if (!(await ViewModel.TryCreateTaskAsync()))
            {
                this.IsEnabled = true;
            }
            else if (Window.GetWindow(this) is MaxiWindow maxiWindow)
            {
                // On success the control stays disabled, and a null flyout is posted to the host
                // window.
                maxiWindow.PostFlyout(null);
            }
        }
    }
}
