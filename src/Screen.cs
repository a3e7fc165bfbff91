/*
 * Shows the multi-factor and proxy prompts as WPF windows and hands the user's answer back to the
 * caller. Each method queues window creation on the application dispatcher at Background priority,
 * shows the window, then waits on the Task the window exposes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TalroNix.Duo.Rest;

namespace TalroNix.OnePassword
{
    sealed class Screen : IScreen
    {
        async Task<string> IScreen.AskMfaTotpAsync(ScreenAccount account, int digits)
        {
            // InvokeAsync yields an operation whose result is the window's Task, so the first
            // await gets that Task and the second waits for the user's answer.
            return await await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var window = new MfaTotpWindow(account, digits);
                window.Show();
                return window.Task;
            }, DispatcherPriority.Background);
        }

        async Task<bool> IScreen.AskMfaDuoAsync(
            TeamSession session,
            IEnumerable<DuoDevice> devices,
            OperationHistory operationHistory,
            VerifyAuthDuo verifyAuthFunc)
        {
            return await await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var window = new MfaDuoWindow(devices, operationHistory);
                window.VerifyAuth += verifyAuthFunc;
                // The Duo status feed is attached only while the window is loaded and detached on
                // unload, so the session stops pushing banner updates to a closed window.
                window.Loaded += (_, __) => session.ReportDuoAuthStatus += window.UpdateProgressBanner;
                window.Unloaded += (_, __) => session.ReportDuoAuthStatus -= window.UpdateProgressBanner;
                window.Show();
                return window.Task;
            }, DispatcherPriority.Background);
        }

        async Task<Credential> IScreen.AskProxyCredentialsAsync(Uri proxyUri)
        {
            return await await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var pc = new ProxyCredentials(proxyUri);
                pc.Show();
                return pc.Task;
            }, DispatcherPriority.Background);
        }
    }
}
