/*
 * Wraps a command whose only availability rule is the IsEnabled flag, which starts true.
 * CanExecute reports the flag, and Execute ignores its parameter, forwarding to the subclass's
 * parameterless Execute only while the flag is set. Changing the flag raises PropertyChanged and
 * CanExecuteChanged so bound controls update.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace TalroNix.OnePassword.UI {
    internal abstract class CommandBase : ICommand, INotifyPropertyChanged {
        public event EventHandler CanExecuteChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A single cached args instance is reused for every IsEnabled notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs _IsEnabledChangedEventArgs = new PropertyChangedEventArgs(nameof(IsEnabled));
        private bool _IsEnabled = true;

        public bool IsEnabled {
            get => _IsEnabled;
            set {
                if (_IsEnabled != value) {
                    _IsEnabled = value;
                    OnPropertyChanged(_IsEnabledChangedEventArgs);
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool CanExecute(object parameter) => _IsEnabled;

        public void Execute(object parameter) {
            if (IsEnabled) {
                Execute();
            }
        }
        protected abstract void Execute();

        protected void OnPropertyChanged(PropertyChangedEventArgs e) {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
