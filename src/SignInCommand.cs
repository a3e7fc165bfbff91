/*
 * WPF command that is always enabled and, when run, opens team sign-in through the application
 * host.
 */
using System;
using System.Windows.Input;

namespace TalroNix.OnePassword
{
    sealed class SignInCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        bool ICommand.CanExecute(object parameter) => true;

        void ICommand.Execute(object parameter)
        {
            The.AppHost.ShowTeamSignIn();
        }
    }
}
