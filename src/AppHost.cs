/*
 * Supplies the WPF app's platform services by wrapping Windows and helper calls: text
 * normalization, dispatcher queuing, keyboard-layout languages, Explorer and URI launching, timed
 * clipboard restore, locking, window routing, key derivation and database-file checks. Clipboard
 * and lock work is queued through RunOnUIThread, so it runs later on the dispatcher thread rather
 * than in the caller.
 */
namespace TalroNix.OnePassword {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Threading.Tasks;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Threading;
	using TalroNix.OnePassword.WinApi;

	internal sealed class AppHost {
		#region ITextEngine

		/// <summary>
		/// FormKD applies compatibility decomposition, so the ligature "ﬁ" becomes "f" plus "i" and
		/// full-width letters become their plain forms.
		/// </summary>
		public string Normalize(string text)
			=> text.Normalize(NormalizationForm.FormKD);

		public string DetailIconName(string uuid)
			=> $"/Assets/icon-{uuid}-detail.scale-200.png";
		#endregion

		#region IDispatcher

		/// <summary>
		/// BeginInvoke returns at once; the action runs later at Background priority, after
		/// higher-priority input and render work.
		/// </summary>
		public void RunOnUIThread(Action action)
			=> Application.Current.Dispatcher.BeginInvoke(action ?? throw new ArgumentNullException(nameof(action)), DispatcherPriority.Background);

		/// <summary>
		/// The dispatcher invokes the delegate, but the Task it returns is not handed back, so
		/// callers cannot wait for the async work.
		/// </summary>
		public void RunOnUIThread(Func<Task> asyncAction)
			=> Application.Current.Dispatcher.BeginInvoke(asyncAction ?? throw new ArgumentNullException(nameof(asyncAction)), DispatcherPriority.Background);
		#endregion

		#region IInputLanguageController
		public IEnumerable<string> GetInstalledLanguages() {
			var list = new List<string>();
			// A first call with a zero size and no buffer returns the layout count, which sizes
			// the array that the second call fills.
			var count = User32.GetKeyboardLayoutList(0, null);
			var lpList = new IntPtr[count];
			count = User32.GetKeyboardLayoutList(lpList.Length, lpList);
			foreach (var layout in lpList) {
				// The low 16 bits of a layout handle carry the language id; for example 0x04090409
				// gives 0x0409, which yields "en".
				var langId = layout.ToInt32() & 0xffff;
				try {
					var culture = new CultureInfo(langId);
					list.Add(culture.TwoLetterISOLanguageName.ToLower());
				} catch (ArgumentOutOfRangeException) {
					continue;
				} catch (CultureNotFoundException) {
					continue;
				}
			}
			return list;
		}
		#endregion

		#region IFileController
		public void OpenFileLocation(string fileName) {
			if (String.IsNullOrWhiteSpace(fileName))
				return;

			try {
				// /select opens the containing folder with the file highlighted. The quotes keep a
				// path with spaces as one argument.
				var explorerArgs = $"/select,\"{fileName}\"";
				The.Console.Info("Opening explorer with specific file.");
				Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = explorerArgs });
			} catch (Exception x) when (x is Win32Exception || x is FileNotFoundException) {
				The.Console.Error($"error opening file location\n{x}");
			}
		}
		#endregion

		#region IClipboardController
		public void CopyToClipboard(string text, int? restoreClipboardAfterSeconds = null) {
			// The clipboard work, including the delay, runs inside the queued delegate on the UI
			// thread.
			RunOnUIThread(async () => {
				try {
					if (text != null) {
						var previousText = Clipboard.GetText();
						Clipboard.SetText(text);

						// An explicit argument overrides the setting, and 0 leaves the copied text
						// in place. For example, 30 waits 30000 ms; 1000 only logs a warning.
						var seconds = restoreClipboardAfterSeconds ?? The.Settings.ClearClipboardAfterSeconds;
						if (seconds != 0) {
							if (0 < seconds && seconds <= 900) {
								await Task.Delay(seconds * 1000);
								// The old content is put back only if the clipboard still holds
								// the copied text, so anything copied in the meantime is kept.
								if (Clipboard.GetText() == text) {
									if (previousText != null) {
										The.Console.Info($"Restoring clipboard content after {seconds} seconds");
										Clipboard.SetText(previousText);
									} else {
										The.Console.Info($"Clearing clipboard after {seconds} seconds");
										Clipboard.Clear();
									}
								}
							} else {
								The.Console.Warning($"Skipping clipboard clear because {seconds} seconds is not in 1-900 range.");
							}
						}
					} else {
						// Passing null text clears the clipboard immediately.
						Clipboard.Clear();
					}
				} catch (COMException ex) when (ex.HResult == -2147221040 || ex.HResult == -2147467259) { // catches CLIPBRD_E_CANT_OPEN and E_FAIL
					The.Console.Error($"error copying to clipboard\n{ex}");
				}
			});
		}
		#endregion

		#region IUriOpener
		public async Task OpenUriAsync(Uri uri) {
			try {
				// With shell execution, the system opens the URI with the default handler for its
				// scheme, such as a browser for https.
				Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
			} catch (Exception ex) when (ex is FileNotFoundException || ex is Win32Exception) {
				The.Console.Error($"error opening uri\n{ex}");
			}
			await Task.Yield();
		}
		#endregion

		public void ShowSettings(SettingsTabs tab = SettingsTabs.General)
			=> MaxiWindow.ShowAndFocusSettings(tab);


		#region IAppLocker
		public void Lock(string reason) {
			RunOnUIThread(() => {
				The.Console.Info($"Locking app with {reason}.");
				App.Current.Lock(reason);
			});
		}
		#endregion

		public void ShowTeamSignIn(string domain = null, string email = null, string secretKey = null, string password = null, string error = null)
			=> MaxiWindow.ShowAndFocusAccountSignIn(domain, email, secretKey, password, error);

		public void OpenMaxi(MaxiContext maxiContext = null)
			=> MaxiWindow.ShowAndFocusFromAnyThread(maxiContext ?? new MaxiContext());

		public void OnAppLocked() {
			// The window list is copied first because closing windows changes Application.Windows.
			var windows = Application.Current.Windows.OfType<Window>().ToList();
			foreach (var window in windows) {
				switch (window.Content) {
					case LargeTypeControl _:
						window.Close();
						break;
					case SecureContentControl container:
						// The save goes to the workspace screen, not to the matched container,
						// once per secure-content window.
						App.Current.Workspace.Screen.SaveEdit();
						break;
				}
			}
		}

		/// <summary>
		/// Each PBKDF2 method forwards to the Bcrypt helper of the same name.
		/// </summary>
		public byte[] Pbkdf2Hmac1(string password, byte[] salt, Int32 iterations)
			=> Bcrypt.Pbkdf2Hmac1(password, salt, iterations);

		public byte[] Pbkdf2Hmac256(string password, byte[] salt, Int32 iterations)
			=> Bcrypt.Pbkdf2Hmac256(password, salt, iterations);

		public byte[] Pbkdf2Hmac512(string password, byte[] salt, Int32 iterations)
			=> Bcrypt.Pbkdf2Hmac512(password, salt, iterations);

		public IAuthenticatedAes CreateAuthenticatedAes(byte[] keyMaterial) => new AuthenticatedAes(keyMaterial);

		#region IDatabaseProvider

		/// <summary>
		/// A zero-length file counts as missing, so an empty file is treated as no database.
		/// </summary>
		public bool IsDatabaseFileExists(string fileName) {
			var fileInfo = new FileInfo(fileName);
			return fileInfo.Exists && fileInfo.Length > 0;
		}

		#endregion

		/// <summary>
		/// Strings that are not absolute URIs, such as "example.com" without a scheme, are ignored
		/// without a log entry.
		/// </summary>
		public async Task OpenUriAsync(string uriString) {
			if (Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
				await OpenUriAsync(uri);
		}
	}
}
