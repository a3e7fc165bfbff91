/*
 * Mirrors a workspace category into a bindable screen object. Refresh copies the id, uuid, names,
 * hidden flag and image from the WorkspaceCategory and raises PropertyChanged only for values that
 * changed. The category can also build a new decrypted item from its template JSON, which reads
 * CategoryUuid and SingularName and so relies on a prior Refresh having set them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class ScreenCategory : NotifyPropertyChanged, IRefresh
	{
		private static readonly PropertyChangedEventArgs _IsHiddenChangedEventArgs = new PropertyChangedEventArgs(nameof(IsHidden));
		private static readonly PropertyChangedEventArgs _IdChangedEventArgs = new PropertyChangedEventArgs(nameof(CategoryId));
		private static readonly PropertyChangedEventArgs _CategoryUuidChangedEventArgs = new PropertyChangedEventArgs(nameof(CategoryUuid));
		private static readonly PropertyChangedEventArgs _PluralNameChangedEventArgs = new PropertyChangedEventArgs(nameof(PluralName));
		private static readonly PropertyChangedEventArgs _SingularNameChangedEventArgs = new PropertyChangedEventArgs(nameof(SingularName));
		private static readonly PropertyChangedEventArgs _CategoryImageChangedEventArgs = new PropertyChangedEventArgs(nameof(CategoryImage));

		private readonly WorkspaceCategory WorkspaceCategory;

		[Obsolete("we should not have need for id at screen level")]
		public long CategoryId { get; private set; }
		[SuppressMessage("ReSharper", "StringLiteralTypo")]
		public string PluralName { get; private set; }
		public string SingularName { get; private set; }
		public string CategoryUuid { get; private set; }
		/// <summary>
		/// Not stored: resolved through the workspace category's account on each read.
		/// </summary>
		public ScreenAccount Account => WorkspaceCategory.WorkspaceAccount.ScreenAccount;

		public bool IsHidden { get; private set; }

		private void RefreshIsHidden()
		{
			// Only a real change notifies, which lets an owner filtering on IsHidden react just
			// when the flag flips.
			if (IsHidden != WorkspaceCategory.IsHidden)
			{
				IsHidden = WorkspaceCategory.IsHidden;
				OnPropertyChanged(_IsHiddenChangedEventArgs);
			}
		}

		public ScreenCategory(WorkspaceCategory workspace)
		{
			WorkspaceCategory = workspace
				?? throw new ArgumentNullException(nameof(workspace));
		}

		[Obsolete("must be moved to workspace")]
		public ImDecryptedItem CreateItemJsonFromTemplate()
		{
			// Deep clones keep the shared default overview JSON and the category's sample details
			// from being changed by the item being built.
			var overviewJson = (JObject)OverviewRam.DefaultJson.DeepClone();
			overviewJson = Import1Pif.CreateOverview(null, null, overviewJson, null, _ => { });
			// For these two category uuids the overview is given an empty url and an empty URLs
			// array.
			if (CategoryUuid == "001" || CategoryUuid == "005")
			{
				overviewJson["url"] = "";
				overviewJson["URLs"] = new JArray();
			}

			var detailsJson = (JObject)WorkspaceCategory.SampleItemDetails.DeepClone();
			detailsJson = Import1Pif.CreateDetails(WorkspaceCategory, null, detailsJson);

			var item = new ImDecryptedItem(overviewJson, detailsJson);
			// The title is set after construction, so a new item starts out named by the
			// category's singular name.
			item.OverviewJson["title"] = SingularName;
			return item;
		}

		public WorkspaceCategory GetWorkspace()
		{
			return WorkspaceCategory;
		}

		void IRefresh.Refresh()
		{
			if (CategoryId != WorkspaceCategory.CategoryId)
			{
				CategoryId = WorkspaceCategory.CategoryId;
				OnPropertyChanged(_IdChangedEventArgs);
			}

			if (CategoryUuid != WorkspaceCategory.CategoryUuid)
			{
				CategoryUuid = WorkspaceCategory.CategoryUuid;
				OnPropertyChanged(_CategoryUuidChangedEventArgs);
			}

			if (PluralName != WorkspaceCategory.PluralName)
			{
				PluralName = WorkspaceCategory.PluralName;
				OnPropertyChanged(_PluralNameChangedEventArgs);
			}

			if (SingularName != WorkspaceCategory.SingularName)
			{
				SingularName = WorkspaceCategory.SingularName;
				OnPropertyChanged(_SingularNameChangedEventArgs);
			}

			RefreshIsHidden();
			RefreshCategoryImage();
		}

		public ScreenImage CategoryImage { get; private set; }

		private void RefreshCategoryImage()
		{
			// Unlike the account images there is no default fallback, so CategoryImage may become
			// null.
			ScreenImage screenImage = WorkspaceCategory.CategoryImage?.ScreenImage;
			if (!ReferenceEquals(CategoryImage, screenImage))
			{
				CategoryImage = screenImage;
				OnPropertyChanged(_CategoryImageChangedEventArgs);
			}
			// The image is stored first and refreshed afterwards, so a change of instance notifies
			// before its content is refreshed.
			CategoryImage?.Refresh();
		}
	}
}
