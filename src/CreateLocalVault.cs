/*
 * Holds the input of the form for a new local vault, checks it, and passes it to the workspace.
 * The command opens the main window with its view when needed and posts the vault-creation flyout,
 * and CanExecute gates it on the app lock and the accounts present.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace TalroNix.OnePassword
{
	internal sealed class CreateLocalVaultViewModel : NotifyPropertyChanged
	{
		private static readonly System.ComponentModel.PropertyChangedEventArgs _TitleChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("Title");
		private static readonly System.ComponentModel.PropertyChangedEventArgs _Password1ChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("Password1");
		private static readonly System.ComponentModel.PropertyChangedEventArgs _Password2ChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("Password2");
		private static readonly System.ComponentModel.PropertyChangedEventArgs _FolderChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("Folder");
		private static readonly System.ComponentModel.PropertyChangedEventArgs _ErrorChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("Error");

		private string _Title;
		public string Title
		{
			get => _Title;
			set
			{
				if (_Title != value)
				{
					_Title = value;
					OnPropertyChanged(_TitleChangedEventArgs);
				}
			}
		}

		private string _Password1;
		public string Password1
		{
			get => _Password1;
			set
			{
				if (_Password1 != value)
				{
					_Password1 = value;
					OnPropertyChanged(_Password1ChangedEventArgs);
				}
			}
		}

		private string _Password2;
		public string Password2
		{
			get => _Password2;
			set
			{
				if (_Password2 != value)
				{
					_Password2 = value;
					OnPropertyChanged(_Password2ChangedEventArgs);
				}
			}
		}

		private string _Folder;
		public string Folder
		{
			get => _Folder;
			set
			{
				if (_Folder != value)
				{
					_Folder = value;
					OnPropertyChanged(_FolderChangedEventArgs);
				}
			}
		}

		private string _Error;
		public string Error
		{
			get => _Error;
			private set
			{
				if (_Error != value)
				{
					_Error = value;
					OnPropertyChanged(_ErrorChangedEventArgs);
				}
			}
		}

		/// <summary>
		/// Checks in order: title, then password, then match; the first failure sets Error. A
		/// password of only spaces is rejected, and "abc" against "abd" gives "Passwords must
		/// match". Folder is not checked. Otherwise Error takes the workspace's result, and null
		/// means success.
		/// </summary>
		public async Task<bool> TryCreateTaskAsync()
		{
			if (string.IsNullOrWhiteSpace(Title))
			{
				Error = "Title is required";
				return false;
			}

			if (string.IsNullOrWhiteSpace(Password1))
			{
				Error = "Password is required";
				return false;
			}

			if (Password1 != Password2)
			{
				Error = "Passwords must match";
				return false;
			}

			Error = await App.Current.Workspace.CreateLocalVaultAsync(Title, Password1, Folder);
			return Error == null;
		}
	}

	internal sealed class CreateLocalVaultCommand : ICommand
	{

		public event EventHandler CanExecuteChanged;

		bool ICommand.CanExecute(object parameter)
		{
			var workspace = App.Current.Workspace;

			// Enabled only while unlocked and when some account is cloud and not frozen.
			return !The.AppLock.IsLocked && workspace.Screen.Accounts.Any(x => x.IsCloud && !x.IsFrozen);
		}

		void ICommand.Execute(object parameter)
		{
			// Runs on the application dispatcher at background priority.
			Application.Current.Dispatcher.InvokeAsync(() =>
			{
				var window = MaxiWindow.FindOrCreateMaxi();
				// Shows a fresh MaxiView only when the window is not already showing one.
				if (!(window.SecureContentControl.GetSecuredContent() is MaxiView))
					window.ShowAndFocus(() => new MaxiView(new MaxiContext(false, null, null, null, null)), null);

				// The parameter becomes the flyout's string argument, or null if it is not a
				// string.
				window.PostFlyout(() => new CreateLocalVaultView(parameter as string));
			}, DispatcherPriority.Background);
		}
	}
}
