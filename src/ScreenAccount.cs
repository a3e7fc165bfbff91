/*
 * Mirrors a workspace account into a bindable screen object for the UI. Refresh pulls every value
 * from the wrapped WorkspaceAccount, stores it only when it differs, and raises PropertyChanged
 * with a cached event-args instance for just that property. Category and vault lists are synced
 * through RefreshList, and the two images fall back to workspace defaults when they have no
 * source. As an ICompilation, the account selects items and vaults by reference identity with
 * itself. Billing, sign-out and secret-key copying are passed through to the workspace account.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class ScreenAccount : NotifyPropertyChanged, IRefresh, ICompilation
	{
		/// <summary>
		/// One args instance per property, created once, so each change notification reuses it
		/// instead of allocating.
		/// </summary>
		private static readonly PropertyChangedEventArgs _IdChangedEventArgs = new PropertyChangedEventArgs(nameof(AccountId));
		private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs(nameof(Title));
		private static readonly PropertyChangedEventArgs _CategoriesChangedEventArgs = new PropertyChangedEventArgs(nameof(Categories));
		private static readonly PropertyChangedEventArgs _VaultsChangedEventArgs = new PropertyChangedEventArgs(nameof(Vaults));
		private static readonly PropertyChangedEventArgs _ServerChangedEventArgs = new PropertyChangedEventArgs(nameof(Server));
		private static readonly PropertyChangedEventArgs _EmailChangedEventArgs = new PropertyChangedEventArgs(nameof(Email));
		private static readonly PropertyChangedEventArgs _UserNameChangedEventArgs = new PropertyChangedEventArgs(nameof(UserName));
		private static readonly PropertyChangedEventArgs _SecretKeyPreviewChangedEventArgs = new PropertyChangedEventArgs(nameof(SecretKeyPreview));
		private static readonly PropertyChangedEventArgs _IsFrozenChangedEventArgs = new PropertyChangedEventArgs(nameof(IsFrozen));
		private static readonly PropertyChangedEventArgs _IsCloudChangedEventArgs = new PropertyChangedEventArgs(nameof(IsCloud));
		private static readonly PropertyChangedEventArgs _IsLocalChangedEventArgs = new PropertyChangedEventArgs(nameof(IsLocal));
		private static readonly PropertyChangedEventArgs _QrCodeChangedEventArgs = new PropertyChangedEventArgs(nameof(QrCode));
		private static readonly PropertyChangedEventArgs _LastAuthTextChangedEventArgs = new PropertyChangedEventArgs(nameof(LastAuthText));
		private static readonly PropertyChangedEventArgs _AccountImageChangedEventArgs = new PropertyChangedEventArgs(nameof(AccountImage));
		private static readonly PropertyChangedEventArgs _UserImageChangedEventArgs = new PropertyChangedEventArgs(nameof(UserImage));

		/// <summary>
		/// The source of all displayed state; never null, which the constructor enforces.
		/// </summary>
		private readonly WorkspaceAccount WorkspaceAccount;

		[Obsolete("we should not have need for id at screen level")]
		public long AccountId { get; private set; }
		public string Title { get; private set; }
		public string Server { get; private set; }
		public string Email { get; private set; }
		public string UserName { get; private set; }
		public string SecretKeyPreview { get; private set; }
		public bool IsFrozen { get; private set; }
		public bool IsCloud { get; private set; }
		public bool IsLocal { get; private set; }
		public string QrCode { get; private set; }
		public string LastAuthText { get; private set; }
		/// <summary>
		/// Starts as the shared empty list so bindings see a list before the first Refresh fills
		/// it.
		/// </summary>
		public VersionedReadOnlyList<ScreenCategory> Categories { get; private set; } = VersionedReadOnlyList<ScreenCategory>.Empty;
		public VersionedReadOnlyList<ScreenVault> Vaults { get; private set; } = VersionedReadOnlyList<ScreenVault>.Empty;
		public ScreenAccount(WorkspaceAccount workspace)
		{
			WorkspaceAccount = workspace
				?? throw new ArgumentNullException(nameof(workspace));
		}

		public async Task ManageBillingAsync()
		{
			await WorkspaceAccount.ManageBillingInUIThreadAsync();
		}

		public async Task SignOutAsync()
		{
			await WorkspaceAccount.SignOutInUIThreadAsync();
		}

		public void CopySecretKey()
		{
			// Copies nothing when the account has no secret key, so the clipboard is left
			// unchanged.
			string secretKey = WorkspaceAccount.SecretKey?.ToString();
			if (secretKey != null)
				The.AppHost.CopyToClipboard(secretKey);
		}

		void IRefresh.Refresh()
		{
			// Each block below compares the displayed value with the workspace value and writes
			// and notifies only on a difference, so repeated refreshes with unchanged data raise
			// no events.
			if(AccountId != WorkspaceAccount.AccountId)
			{
				AccountId = WorkspaceAccount.AccountId;
				OnPropertyChanged(_IdChangedEventArgs);
			}

			if (Title != WorkspaceAccount.Title)
			{
				Title = WorkspaceAccount.Title;
				OnPropertyChanged(_TitleChangedEventArgs);
			}

			if (Server != WorkspaceAccount.Server)
			{
				Server = WorkspaceAccount.Server;
				OnPropertyChanged(_ServerChangedEventArgs);
			}

			if (Email != WorkspaceAccount.Email)
			{
				Email = WorkspaceAccount.Email;
				OnPropertyChanged(_EmailChangedEventArgs);
			}

			if (UserName != WorkspaceAccount.UserName)
			{
				UserName = WorkspaceAccount.UserName;
				OnPropertyChanged(_UserNameChangedEventArgs);
			}

			// A missing key shows as an empty string rather than null, so the first refresh of a
			// keyless account moves the preview from null to "" and notifies once.
			string secretKeyPreview = WorkspaceAccount.SecretKey?.Preview ?? "";
			if (SecretKeyPreview != secretKeyPreview)
			{
				SecretKeyPreview = secretKeyPreview;
				OnPropertyChanged(_SecretKeyPreviewChangedEventArgs);
			}

			if (IsFrozen != WorkspaceAccount.IsFrozen)
			{
				IsFrozen = WorkspaceAccount.IsFrozen;
				OnPropertyChanged(_IsFrozenChangedEventArgs);
			}

			if (IsCloud != WorkspaceAccount.IsCloud)
			{
				IsCloud = WorkspaceAccount.IsCloud;
				OnPropertyChanged(_IsCloudChangedEventArgs);
			}

			if (IsLocal != WorkspaceAccount.IsLocal)
			{
				IsLocal = WorkspaceAccount.IsLocal;
				OnPropertyChanged(_IsLocalChangedEventArgs);
			}

			if (QrCode != WorkspaceAccount.QrCode)
			{
				QrCode = WorkspaceAccount.QrCode;
				OnPropertyChanged(_QrCodeChangedEventArgs);
			}

			if (LastAuthText != WorkspaceAccount.LastAuthText)
			{
				LastAuthText = WorkspaceAccount.LastAuthText;
				OnPropertyChanged(_LastAuthTextChangedEventArgs);
			}

			RefreshAccountImage();
			RefreshUserImage();
			// Hands RefreshList the current list, the workspace source, the selector for each
			// child's screen object, a setter and the event args; the last predicate keeps only
			// categories whose workspace category is not hidden.
			this.RefreshList(Categories, WorkspaceAccount.Categories, workspace => workspace.ScreenCategory, (screen => Categories = screen), _CategoriesChangedEventArgs, workspacCategory => !workspacCategory.IsHidden);
			this.RefreshList(Vaults, WorkspaceAccount.Vaults, workspace => workspace.ScreenVault, (screen => Vaults = screen), _VaultsChangedEventArgs);
		}

		string ICompilation.Title => Title;

		IEnumerable<ScreenItem> ICompilation.Filter(IEnumerable<ScreenItem> items)
		{
			// An item counts only if its vault belongs to this very account instance and is
			// flagged to show in all vaults.
			return items.Where(item => ReferenceEquals(item.Vault.Account, this) && item.Vault.ShowInAllVaults);
		}

		bool ICompilation.ContainsVault(ScreenVault vault)
		{
			return ReferenceEquals(vault.Account, this);
		}

		public ScreenImage AccountImage { get; private set; }

		public void RefreshAccountImage()
		{
			// Refreshes the account's own image first, because only then can ImageSource be
			// checked to decide whether to fall back.
			ScreenImage screenImage = WorkspaceAccount.AccountImage?.ScreenImage;
			screenImage?.Refresh();
			if(screenImage?.ImageSource == null)
			{
				// With no account image, or one without a source, the workspace default account
				// image is used and refreshed in its place.
				screenImage = WorkspaceAccount.WorkspaceData.GetDefaultAccountImage().ScreenImage;
				screenImage.Refresh();
			}
			// Compares by reference, so refreshed content inside the same instance raises no
			// event; only swapping to another image object does.
			if (!ReferenceEquals(AccountImage, screenImage))
			{
				AccountImage = screenImage;
				OnPropertyChanged(_AccountImageChangedEventArgs);
			}
		}

		public ScreenImage UserImage { get; private set; }

		public void RefreshUserImage()
		{
			// Works like RefreshAccountImage: the user image is refreshed, checked for a source,
			// and replaced by the workspace default user image when it has none.
			ScreenImage screenImage = WorkspaceAccount.UserImage?.ScreenImage;
			screenImage?.Refresh();
			if(screenImage?.ImageSource == null)
			{
				screenImage = WorkspaceAccount.WorkspaceData.GetDefaultUserImage().ScreenImage;
				screenImage.Refresh();
			}
			if (!ReferenceEquals(UserImage, screenImage))
			{
				UserImage = screenImage;
				OnPropertyChanged(_UserImageChangedEventArgs);
			}
		}
	}
}
