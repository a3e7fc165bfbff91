/*
 * A command base whose ability to run rests on a single IsEnabled flag. Changing the flag raises
 * both PropertyChanged and CanExecuteChanged, so bindings and command sources refresh together.
 * Execute checks the flag again before calling the subclass, and the async variant runs
 * ExecuteAsync from an async void override.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TalroNix.OnePassword
{
    abstract class CommandBase : ICommand, INotifyPropertyChanged
    {
        bool _IsEnabled = true;
        /// <summary>
        /// One shared args instance serves every change notification, since it carries only the
        /// property name.
        /// </summary>
        static readonly PropertyChangedEventArgs _IsEnabledChangedEventArgs = new PropertyChangedEventArgs(nameof(IsEnabled));

        public bool IsEnabled
        {
            get => _IsEnabled;

            set
            {
                if (_IsEnabled != value)
                {
                    _IsEnabled = value;
                    OnPropertyChanged(_IsEnabledChangedEventArgs);
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler CanExecuteChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool CanExecute(object parameter) => _IsEnabled;

        public void Execute(object parameter)
        {
            if (IsEnabled)
            {
                Execute();
            }
        }

        protected abstract void Execute();
        protected void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);
    }

    abstract class AsyncCommandBase : CommandBase
    {
        protected abstract Task ExecuteAsync();

        /// <summary>
        /// Sealed so subclasses implement only ExecuteAsync; whoever calls Execute gets control
        /// back at the first incomplete await.
        /// </summary>
        protected sealed override async void Execute()
        {
            await ExecuteAsync();
        }
    }
}
