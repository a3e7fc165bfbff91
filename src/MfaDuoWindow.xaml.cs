using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalroNix.Duo.Rest;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Lets the user pick a device for a push or a call and waits for the answer through
    /// VerifyAuth; Task gives true when approved, false when denied, cancelled or closed.
    /// </summary>
    internal partial class MfaDuoWindow
    {
        readonly OperationHistory OperationHistory;
        readonly CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();
        readonly TaskCompletionSource<bool> TaskCompletionSource = new TaskCompletionSource<bool>();
        public Task<bool> Task => TaskCompletionSource.Task;

        public event VerifyAuthDuo VerifyAuth;

        public MfaDuoWindow(IEnumerable<DuoDevice> devices, OperationHistory operationHistory)
        {
            InitializeComponent();
            OperationHistory = operationHistory;
            Devices.ItemsSource = devices.ToList();
            Devices.SelectedIndex = 0;
        }

        /// <summary>
        /// May be called from any thread.
        /// </summary>
        public void UpdateProgressBanner(string status)
        {
            Dispatcher.InvokeAsync(() => Status.Text = status ?? "");
        }

        async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(Devices.SelectedItem is DuoDevice device) || VerifyAuth == null)
            {
                return;
            }
            SendButton.IsEnabled = false;
            Devices.IsEnabled = false;
            Status.Text = $"Sent to {device.DisplayName}...";
            var isApproved = await VerifyAuth(OperationHistory, device, CancellationTokenSource.Token);
            TaskCompletionSource.TrySetResult(isApproved);
            Close();
        }

        void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

        void Window_Closed(object sender, EventArgs e)
        {
            CancellationTokenSource.Cancel();
            TaskCompletionSource.TrySetResult(false);
        }
    }
}
