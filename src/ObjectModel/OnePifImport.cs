/*
 * Imports a 1PIF file into one vault. It reads the file on a worker thread and runs the import on
 * another. After that it resets the item manager, goes to the vault's view and queues an account
 * sync.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TalroNix.OnePassword.Framework;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.ObjectModel
{
	internal sealed class OnePifImport
	{
		private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<OnePifImport>();

		public async Task RunAsync(VaultData vault, string fileName)
		{
			// Without a target vault the import logs an error and stops before reading the file.
			if (vault == null)
			{
				Logger.LogError("1PIF import fail: no vault selected where to add items!");
				return;
			}

			var input = await ReadFileASync(fileName);
			// An unreadable file has already been logged, so the import ends quietly here.
			if (input == null) return;

			await Task.Run(() => new Import1Pif().Run(vault.Id, vault.VaultKey, fileName, input));
			// Runs only after the import has finished, so the reset follows the newly added items.
			The.ItemManager.Reset();
			await The.Router.SetDestinationAsync($"op://show?vault={vault.Id}");
			vault.Account.QueueSync();
		}

		private async Task<string> ReadFileASync(string fileName)
		{
			var content = await Task.Run(() =>
			{
				try
				{
					return File.ReadAllText(fileName);
				}
				catch (IOException ex)
				{
					Logger.LogError(ex, "failed to read file");
					return null;
				}
			});
			return content;
		}
	}
}
