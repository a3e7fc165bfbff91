/*
 * Holds a password with change notification and passes it to the shared app lock to log in,
 * clearing it after any failed or empty attempt.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.ObjectModel
{
	public sealed class LoginDataContext : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// One cached argument object is reused for every Password change notification.
		/// </summary>
		private static readonly PropertyChangedEventArgs _PasswordChangedEventArgs = new PropertyChangedEventArgs("Password");
		private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<LoginDataContext>();

		private string _Password;

		public string Password
		{
			get { return _Password; }
			set
			{
				// Assigning the current value again raises no PropertyChanged event.
				if (_Password != value)
				{
					_Password = value;
					OnPropertyChanged(_PasswordChangedEventArgs);
				}
			}
		}

		public bool Reset()
		{
			// Returns true only when a non-empty password was actually cleared to null.
			if (!String.IsNullOrEmpty(Password))
			{
				Password = null;
				return true;
			}

			return false;
		}

		public async Task<bool> LoginAsync()
		{
			if (!String.IsNullOrEmpty(Password))
			{
				if (await The.AppLock.LoginAsync(Password))
				{
					return true;
				}
				else
				{
					Logger.LogWarning("Attempt to login with invalid password!");
				}
			}
			else
			{
				Logger.LogWarning("Attempt to login with empty password!");
			}

			// Both the invalid and the empty case end here, leaving an empty string rather than
			// null.
			Password = "";
			return false;
		}

		private void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke(this, e);
		}
	}
}
