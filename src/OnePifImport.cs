/*
 * Imports a 1PIF export file into a chosen vault. It checks the vault and its key, reads the file
 * and runs the import off the calling thread, then schedules a workspace refresh and starts
 * account sync.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace TalroNix.OnePassword {
	internal sealed class OnePifImport {
		public async Task RunAsync(WorkspaceVault vault, string fileName) {
			if (vault == null) {
				The.Console.Error("1PIF import fail: no vault selected where to add items.");
				return;
			}
			SymmetricKey vaultKey = vault.VaultKey;
			if (vaultKey == null) {
				The.Console.Error("1PIF import fail: no vault key.");
				return;
			}
			// A null result means the read failed with an IOException that has already been
			// logged; other exceptions propagate to the caller.
			string input = await ReadFileASync(fileName);
			if (input == null) {
				return;   // file not found, unable to read the file, etc.
			}
			await Task.Run(() => new Import1Pif().Run(vault, vaultKey, input));
			App.Current.Workspace.ScheduleRefreshFromDatabase("imported 1PIF data");
			vault.WorkspaceAccount.StartSync();
		}

		private async Task<string> ReadFileASync(string fileName) {
			var content = await Task.Run(() => {
				try {
					return File.ReadAllText(fileName);
				} catch (IOException ex) {
					The.Console.Error(string.Format("failed to read file\n{0}", ex));
					return null;
				}
			});
			return content;
		}
	}
}
