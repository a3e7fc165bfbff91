/*
 * Uploads local files one by one as new Document items in a team vault while a cancellable
 * progress banner is shown. For each file it creates an encrypted item from the document template,
 * builds an edit model, reads the file bytes on a pool thread and commits the item. Afterwards it
 * shows a summary banner for five seconds.
 */
using TalroNix.ElleRix.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TalroNix.ElleRix.ObjectModel
{
	public sealed class UploadFilesAsDocumentsAct
	{
		public async System.Threading.Tasks.Task ExecuteAsync(TeamVaultData vaultData, TeamTemplate documentTemplate, List<string> fileNames)
		{
			using (var cancellationTokenSource = new CancellationTokenSource())
			{
				var cancellationToken = cancellationTokenSource.Token;
				var vault = The.VaultManager[vaultData.Id];

				var banner = new Banner(null, cancellationTokenSource) { MaxProgress = fileNames.Count };
				The.BannerManager.Banners.Add(banner);
				var uploadedCount = 0;

				// Cancelling through the banner's token ends the loop. The token is also checked
				// before the item is built and again before the commit, so a cancel made before
				// the commit stops that file from being saved.
				for (var i = 0; i < fileNames.Count && !cancellationToken.IsCancellationRequested; i++)
				{
					var fileName = fileNames[i];
					var index = i + 1;

					banner.Report(index);
					banner.Content = string.Format("Uploading file {0:n0} of {1:n0}\n{2}",
						index, fileNames.Count, Path.GetFileName(fileName));
					var decryptedItem = vaultData.CreateItemJsonFromTemplate(documentTemplate);
					// A file whose item cannot be created is skipped and not counted, so
					// uploadedCount can be lower than fileNames.Count.
					if (!decryptedItem.IsSuccessfull)
					{
						continue;
					}

					if (cancellationToken.IsCancellationRequested)
					{
						break;
					}

					var item = new Item(0) { Data = new ItemData(vault, new CategoryRam(0, "006")) };
					var editModel = await ItemEditModel.CreateAsync(null, vaultData, item,
						decryptedItem.Json, decryptedItem.Overview, decryptedItem.Details);
					editModel.DocumentUploadModel.FileName = Path.GetFileName(fileName);
					// Each whole file is read into memory, off the calling thread.
					editModel.DocumentUploadModel.Data = await System.Threading.Tasks.Task.Run(() => File.ReadAllBytes(fileName));
					banner.Content = string.Format("Uploading file {0:n0} of {1:n0} ({2})\n{3}", index,
						fileNames.Count, editModel.DocumentUploadModel.Data.Length.ToReadableByteString(), Path.GetFileName(fileName));
					if (cancellationToken.IsCancellationRequested)
					{
						break;
					}

					await editModel.CommitAsync();
					uploadedCount++;
				}

				// The progress banner is removed whether the loop finished or was cancelled, and
				// the summary reports only committed files.
				The.BannerManager.Banners.Remove(banner);

				banner = new Banner(null, null) { Content = string.Format("Uploaded {0:n0} files as Documents.\nVault: {1}", uploadedCount, vaultData.GetTitleWithAccount()), Style = BannerStyle.Information };
				The.BannerManager.Banners.Add(banner);
				await System.Threading.Tasks.Task.Delay(5000);
				The.BannerManager.Banners.Remove(banner);
			}
		}
	}
}
