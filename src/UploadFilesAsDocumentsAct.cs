using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    internal sealed class UploadFilesAsDocumentsAct
    {
        public async Task ExecuteAsync(ScreenVault vault, ScreenCategory documentCategory, List<string> fileNames)
        {
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                var cancellationToken = cancellationTokenSource.Token;
                var bannerId = 0;
                var added = 0;

                var lastRefresh = DateTimeOffset.Now;

                for (var index = 0; index < fileNames.Count; index++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    var fileName = fileNames[index];
                    // Reusing bannerId updates one progress banner instead of posting a new one
                    // per file.
                    bannerId = The.Banners.Post($"Uploading file {index + 1:n0} of {fileNames.Count:n0}\n{Path.GetFileName(fileName)}", BannerStyle.Information, bannerId, progress: index + 1, maxProgress: fileNames.Count, cancellationTokenSource: cancellationTokenSource);
                    var decryptedItem = documentCategory.CreateItemJsonFromTemplate();
                    // A failed template skips the file without counting it.
                    if (!decryptedItem.IsSuccessfull)
                    {
                        continue;
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var item = new WorkspaceItem(vault.GetWorkspace(), documentCategory.GetWorkspace(), Uuid.CreateShort());
                    ((IRefresh)item.ScreenItem).Refresh();
                    var editModel = new ItemEditModel(item.ScreenItem, decryptedItem);

                    editModel.DocumentUploadModel.FileName = Path.GetFileName(fileName);
                    editModel.OverviewJson["title"] = editModel.DocumentUploadModel.FileName;
                    editModel.DocumentUploadModel.Data = await Task.Run(() =>
                        File.ReadAllBytes(fileName));
                    bannerId = The.Banners.Post($"Uploading file {index + 1:n0} of {fileNames.Count:n0} ({Bytes.ToReadableByteString(editModel.DocumentUploadModel.Data.Length)})\n{Path.GetFileName(fileName)}", BannerStyle.Information, bannerId, progress: index + 1, maxProgress: fileNames.Count, cancellationTokenSource: cancellationTokenSource);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // The view is refreshed at most once every 15 seconds during a long batch, to
                    // avoid refreshing on every commit.
                    var mustRefresh = DateTimeOffset.Now - lastRefresh > TimeSpan.FromSeconds(15);
                    await Task.Run(() => editModel.Commit(mustRefresh));
                    if (mustRefresh)
                    {
                        lastRefresh = DateTimeOffset.Now;
                    }
                    added++;
                }

                // Posting null text with the id removes the progress banner.
                The.Banners.Post(null, BannerStyle.Information, bannerId);
                var reportBannerId = The.Banners.Post($"Uploaded {added:n0} files as Documents.\nVault: {vault.TitleWithAccount}", BannerStyle.Information);
                App.Current.Workspace.ScheduleRefreshFromDatabase("finished staging document uploads");
                vault.GetWorkspace().WorkspaceAccount.StartSync();
                // The summary banner stays for five seconds, then is removed.
                await Task.Delay(5000);
                The.Banners.Post(null, BannerStyle.Information, reportBannerId);
            }
        }
    }
}
