using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// The vaults of the loaded accounts, by row id in the vaults table.
	/// </summary>
	internal sealed class VaultManager
	{
		private readonly ConcurrentDictionary<long, Vault> Vaults = new ConcurrentDictionary<long, Vault>();

		/// <summary>
		/// Reading an unknown id adds an empty Vault for it; its account gives it data.
		/// </summary>
		public Vault this[long id] => Vaults.GetOrAdd(id, newId => new Vault(newId));

		/// <summary>
		/// The vaults that have data.
		/// </summary>
		public List<Vault> GetVaultsSnapshot()
		{
			return Vaults.Values.Where(x => x.Data != null).ToList();
		}

		public List<VaultData> GetVaultDataSnapshot()
		{
			return Vaults.Values.Select(x => x.Data).Where(x => x != null).ToList();
		}

		public void Remove(long id)
		{
			if (Vaults.TryRemove(id, out var vault))
			{
				vault.Data = null;
			}
		}

		public void RemoveByAccountId(long accountId)
		{
			foreach (var vault in Vaults.Values.Where(x => x.Data?.Account.Id == accountId).ToList())
			{
				Remove(vault.Id);
			}
		}
	}
}
