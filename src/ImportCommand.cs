using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace TalroNix.OnePassword
{
    internal sealed class ImportCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Enabled only while a lock exists and is currently unlocked.
        /// </summary>
        bool ICommand.CanExecute(object parameter)
        {
            return !The.AppLock.IsLocked && The.AppLock.Exists();
        }

        void ICommand.Execute(object parameter)
        {
            // Post to the end of the message queue in order to force
            // the CanExecuteChanged event above to bubble up to the
            // tray application.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var maxiWindow = MaxiWindow.FindOrCreateMaxi();
                // The content is replaced only if it is not already a MaxiView, so an open view
                // keeps its state; the flyout is posted either way.
                if (!(maxiWindow.SecureContentControl.GetSecuredContent() is MaxiView))
                {
                    maxiWindow.ShowAndFocus(() => new MaxiView(new MaxiContext(false)));
                }
                maxiWindow.PostFlyout(() => new ImportView());
            }, DispatcherPriority.Background);
        }
    }
}
