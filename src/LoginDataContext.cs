/*
 * Holds the password entered at login, notifies bindings when it changes, and hands it to the app
 * lock to attempt a login.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace TalroNix.OnePassword {
	public sealed class LoginDataContext : INotifyPropertyChanged {
		private string _Password;

		public string Password {
			get {
				return _Password;
			}
			set {
				// Assigning the same value raises no event, and every raise reuses the one shared
				// event args instance.
				if (_Password != value) {
					_Password = value;
					OnPropertyChanged(_PasswordChangedEventArgs);
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public bool Reset() {
            if (!string.IsNullOrEmpty(Password)) {
                Password = null;
                return true;
            }
            return false;
		}

		public async Task<bool> LoginAsync() {
            // After a failed or empty attempt the password is reset to an empty string, which
            // raises PropertyChanged if it held text; after a successful login it is kept.
            if (!string.IsNullOrEmpty(Password)) {
                bool success = await The.AppLock.LoginAsync(Password);
                if (success)
                    return true;
                The.Console.Warning("Attempt to login with invalid password!");
            } else {
                The.Console.Warning("Attempt to login with empty password!");
            }
            Password = "";
            return false;
		}

		private void OnPropertyChanged(PropertyChangedEventArgs e) {
			PropertyChanged?.Invoke(this, e);
		}

		private static readonly PropertyChangedEventArgs _PasswordChangedEventArgs = new PropertyChangedEventArgs("Password");
	}
}
