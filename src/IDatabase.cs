/*
 * Describes the local data store: Task-returning reads and writes keyed mostly by account, vault
 * and item ids, beside void Post methods that hand back no result or completion task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
	interface IDatabase
	{
		Task<FileRow> GetWatchtowerAsync();
		/// <summary>
		/// Marked obsolete, so every call site compiles with a warning.
		/// </summary>
		[System.Obsolete] Task<ItemRow> GetItemRowAsync(string purpose, long itemId);
		Task<byte[]> GetBrowserPairingSecretAsync(string extId);
		Task<List<long>> GetAccountIdsWithPendingChangesAsync();
		Task<long?> GetVaultContentVersionAsync(string purpose, long vaultId);
		Task<List<ItemUsageRow>> GetUsageRowsAsync(long accountId);
		Task<byte[]> GetDocumentContentAsync(long accountId, long vaultId, bool isLocal, string itemUuid, string fileId);
		Task<bool> GetHasLocalChangesAsync(long accountId);

		/// <summary>
		/// The Post methods return void, so a caller cannot await them or observe their completion
		/// or failure.
		/// </summary>
		void PostShowInAllVaults(long vaultId, bool showInAllVaults);
		void PostConfig(string name, string value);
		void PostWatchtower(byte[] content, long updatedAt);
		void PostRemoveBrowser(long browserRowId);
		void PostDocumentContent(long accountId, long vaultId, bool isLocal, string itemUuid, string fileId, byte[] content, long updatedAt);
		void PostUpload(long accountId, long vaultId, string itemUuid, bool isIcon, byte[] content);
		void PostRemoveAccount(long accountId);

		Task RemoveVaultAsync(long vaultId);
		/// <summary>
		/// Returns an int count to the caller once the given rows have been handed to the vault
		/// under the named purpose.
		/// </summary>
		Task<int> ImportItemsAsync(string purpose, long vaultId, IEnumerable<ItemRow> itemRows);
		void PostAvatar(long accountId, string fileUuid, byte[] content, long updatedAt);
		Task<long> GetOrCreateLocalAccountRowIdAsync();
	}
}
