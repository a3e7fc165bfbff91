using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.Jsons;
using TalroNix.OnePassword.Rams;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	[PublicAPI]
	internal sealed class ItemManager
	{

		private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<ItemManager>();


		/// Dictionary of items, indexed by row id in the Items table in the local database.
		private ConcurrentDictionary<long, Item> Items = new ConcurrentDictionary<long, Item>();


		/// True when in sync with the data in the database.
		bool IsUpToDate;


		/// If not null, there is existing background work to build the indexes to the items. It should be
		/// cancelled if we're going to start a new background index build.
		CancellationTokenSource UpdateAllTextCancellationTokenSource;


		/// <summary>
		/// Reading an unknown id adds an empty Item for it, so a lookup never returns null. It can,
		/// however, leave entries whose Data is null.
		/// </summary>
		public Item this[long id] => Items.GetOrAdd(id, (newId) => new Item(newId));


		/// Dropping this notification is meant to invalidate all items. It's called on sync, when adding
		/// and deleting items to the database, and when adding and deleting vaults.
		public event EventHandler Resetted;
		
		
		/// This method doesn't actually do anything. It just marks the in-memory items are out of date. This
		/// method is intentionally light weight to try and avoid being expensive.
		public void Reset() => IsUpToDate = false;


		public void Refresh()
		{
			// Reset only clears this flag. The database is read again only on the next Refresh
			// after a Reset.
			if (IsUpToDate) return;
			RefreshCore();
		}


		public IEnumerable<Item> GetAllItems() => Items.Values.ToList();


		public List<Item> FindItemsByUuid(string uuid)
		{
			// Data is read once per item so that the null check and the Uuid comparison see the
			// same object, even if another thread replaces it.
			return Items.Values
				.Select(item => new {item, itemData = item.Data})
				.Where(a => a.itemData != null && a.itemData.Uuid == uuid)
				.Select(a => a.item)
				.ToList();
		}


		void RefreshCore()
		{
			var stopwatch = Stopwatch.StartNew();

			// Cancelling the old background pass keeps it from overwriting AllText with text built
			// from item data this refresh is replacing. The old source is never disposed, so a
			// running pass may hit ObjectDisposedException only through other paths, which are
			// also caught.
			if (UpdateAllTextCancellationTokenSource != null)
			{
				UpdateAllTextCancellationTokenSource.Cancel();
			}
			UpdateAllTextCancellationTokenSource = new CancellationTokenSource();
			int count = 0;

			var postProcessingQueue = new List<(ItemData item, byte[] details, SymmetricKey vaultKey)>();
			var vaultsKeys = The.VaultManager.GetVaultDataSnapshot()
				.Where(vault => vault.VaultKey != null)
				.ToDictionary(vault => vault.Id, vault => vault.VaultKey);
			// Every cached id starts out marked for removal. Each id the query returns is struck
			// off, so whatever is left at the end is no longer in the database.
			var idsToRemove = new HashSet<long>(Items.Keys);

			var allTextBuilder = new AllTextBuilder();

			using (var context = new LocalContext())
			{
				// Load from disk all categories for easy lookup below
				var rams = context.Categories.AsNoTracking().ToList()
					.Select(row => row)
					.ToDictionary(row => row.AccountId + row.Uuid, row => new CategoryRam(row));

				// Fetch all items from the DB, with only the fields we need
				var query = context.Items
					.AsNoTracking()
					.Where(row =>
						row.Vault.Account.AccountState == "A" || row.Vault.Account.AccountState == "P" ||
						row.Vault.Account.AccountState == "" || row.Vault.Account.AccountState == null);

				var itemsFromDataTable = query.Select(row => new ItemFromDatabase()
					{
						AccountId = row.Vault.AccountId,
						CategoryUuid = row.CategoryUuid,
						Overview = row.Overview,
						Details = row.Details,
						Id = row.Id,
						VaultId = row.VaultId,
						FaveIndex = row.FaveIndex,
						Uuid = row.Uuid,
						Trashed = row.Trashed,
						IsRefused = (row.RejectedBuildVersion != null && row.RejectedBuildVersion != 0) || (row.RejectionReason != null && row.RejectionReason != ""),
						IsChanged = row.LocalEditCount != 0,
						CreatedAt = row.CreatedAt,
						UpdatedAt = row.UpdatedAt,
					});

				foreach (var itemFromDatabase in itemsFromDataTable)
				{
					if (!rams.TryGetValue(itemFromDatabase.AccountId + itemFromDatabase.CategoryUuid, out var category))
					{
						category = new CategoryRam(0, itemFromDatabase.CategoryUuid);
						rams.Add(itemFromDatabase.AccountId + category.Uuid, category);
					}
					
					var itemData = new ItemData(
						The.VaultManager[itemFromDatabase.VaultId],
						category)
					{
						FavoriteIndex = itemFromDatabase.FaveIndex,
						IsTrashed = itemFromDatabase.Trashed != 0,
						IsRefused = itemFromDatabase.IsRefused,
						IsChanged = itemFromDatabase.IsChanged,
						Uuid = itemFromDatabase.Uuid ?? "",
						CreatedAt = itemFromDatabase.CreatedAt,
						UpdatedAt = itemFromDatabase.UpdatedAt,
					};

					// Decrypt from each item the overview field, which is normally a JWS object wrapping
					// a JWE object. If the decryption and parsing is successful, the item data is updated.
					// If the decryption or parsing is not successful, we set the Title to "" and the
					// AdditionalInfo to "loading...", and the results will look the same to the client as
					// if the items hasn't loaded at all.
					
					if (!vaultsKeys.TryGetValue(itemFromDatabase.VaultId, out var vaultKey) ||
					    !Decrypt(vaultKey, new Jwe(itemFromDatabase.Overview), itemData))
					{
						itemData.Title = "";
						itemData.AdditionalInfo = "loading...";
						itemData.Tags = Array.Empty<string>();
					}

					// Append all text that we want to search to the AllText member on the item data. Note
					// that if decryption above didn't work, the fields will all be empty strings, so the
					// AllText member ends up being empty.
					
					allTextBuilder.Reset();
					allTextBuilder.Add(itemData.Title);
					allTextBuilder.Add(itemData.AdditionalInfo);
					if (itemData.Tags != null)
					{
						for (int k = itemData.Tags.Length - 1; k >= 0; k--)
						{
							allTextBuilder.Add(itemData.Tags[k]);
						}
					}
					if (itemData.Urls != null)
					{
						for (int k = itemData.Urls.Count - 1; k >= 0; k--)
						{
							allTextBuilder.Add(itemData.Urls[k].Label);
							allTextBuilder.Add(itemData.Urls[k].Url);
						}
					}
					itemData.AllText = allTextBuilder.ToString();

					// Indicate that this item is still in the database
					idsToRemove.Remove(itemFromDatabase.Id);

					// Update the private item data object
					this[itemFromDatabase.Id].Data = itemData;
					count++;

					// Add item to a queue for post processing, which will decrypt the details and add
					// them to the searchable text in the background.
					if (vaultKey != null)
					{
						// Only items whose vault key is known are queued. Items without a key keep
						// the placeholder text and never get a Watchtower message.
						postProcessingQueue.Add((item: itemData, details: itemFromDatabase.Details, vaultKey));
					}
				}
			}

			// Remove items from memory which are not in the database.
			foreach (var id in idsToRemove)
			{
				// The removed Item has its Data cleared, so any caller still holding that Item
				// sees it as gone rather than showing stale data.
				if (Items.TryRemove(id, out var item) && item != null)
				{
					item.Data = null;
				}
			}

			IsUpToDate = true;

			var ms = stopwatch.ElapsedMilliseconds;
			// Both limits must be exceeded to warn. For example, 1000 items in 300 ms is about 3.3
			// items per ms, which warns, while 2000 items in 300 ms is about 6.7 and does not.
			if (ms > 200 && count/(double)ms < 5)
			{
				Logger.LogWarning(
					"Loaded {count} item overviews from database in {ms} ms, this is slower than expected.",
					count, stopwatch.ElapsedMilliseconds);
			}
			else
			{
				Logger.LogInformation(
					"Loaded {count} item overviews from database in {ms} ms.",
					count, stopwatch.ElapsedMilliseconds);
			}

			NotifyResetted();

			// The new token source is read when the lambda runs, not when it is queued. If
			// RefreshCore runs again first, this task gets the newer token, and a later refresh
			// cannot cancel it through its own source.
			Task.Run(() => UpdateAllTextWithDetails(postProcessingQueue, UpdateAllTextCancellationTokenSource.Token));
		}


		private static bool Decrypt(SymmetricKey vaultKey, Jwe jwe, ItemData item)
		{
			var json = vaultKey?.DecryptToJson(jwe);
			if (json == null) return false;

			var overviewRam = new Rams.OverviewRam().Load(json);
			if (overviewRam.Title == null) return false;
			
			item.Title = overviewRam.Title;
			// Line breaks become spaces so the additional info stays on one line when shown.
			item.AdditionalInfo = overviewRam.AdditionalInfo?.Replace("\n", " ").Replace("\r", " ");
			item.Tags = overviewRam.Tags.ToArray();
			item.Urls.AddRange(overviewRam.Urls);

			// Add to the item's Urls list the primary URL which we get from the overview
			if (!overviewRam.PrimaryUrl.IsNullOrEmpty() && item.Urls.All(x => x.Url != overviewRam.PrimaryUrl))
			{
				item.Urls.Add(new UrlRam {Url = overviewRam.PrimaryUrl, Label = ""});
			}
			return true;
		}


		private void UpdateAllTextWithDetails(IEnumerable<(ItemData item, byte[] details, SymmetricKey vaultKey)> queue, CancellationToken cancellationToken)
		{
			var stopwatch = Stopwatch.StartNew();

			var parallelOptions = new ParallelOptions
			{
				CancellationToken = cancellationToken,
			};

			try
			{
				Parallel.ForEach(queue, parallelOptions, (entry) =>
				{
					// This is checked per entry so that a cancelled pass stops quickly, even for
					// entries already handed to worker threads.
					if (cancellationToken.IsCancellationRequested) return;

					var itemData = entry.item;

					// Find all urls associated with an item, normally just one url that's the primary url.
					foreach (var url in entry.item.Urls)
					{
						url.NakedDomain = UrlTools.GetNakedDomainFromUrl(url.Url);
					}

					var json = entry.vaultKey.DecryptToJson(new Jwe(entry.details));
					// If the details cannot be decrypted, the item keeps its overview-only AllText
					// and its previous Watchtower message.
					if (json == null) return;

					var allTextBuilder = new AllTextBuilder();

					// The overview text built in RefreshCore is the starting point. The details
					// are appended after it, so AllText only ever grows from the overview text
					// within one pass.
					allTextBuilder.Add(itemData.AllText);

					// Read the details object decrypt in memory
					var detailRam = new DetailRam().Load(json);
					var lastPasswordRetiredAt = 0L;

					// Add login fields, password, notes, and section titles and values
					allTextBuilder.Add(detailRam.DocumentAttributes?.FileName);
					allTextBuilder.Add(detailRam.Notes);
					allTextBuilder.Add(detailRam.Password);

					if (detailRam.LoginFields != null)
					{
						for (int k = detailRam.LoginFields.Count - 1; k >= 0; k--)
						{
							allTextBuilder.Add(detailRam.LoginFields[k].Value);
						}
					}

					if (detailRam.PasswordHistory != null)
					{
						for (int i = detailRam.PasswordHistory.Count - 1; i >= 0; i--)
						{
							if (lastPasswordRetiredAt < detailRam.PasswordHistory[i].RetiredAt)
								lastPasswordRetiredAt = detailRam.PasswordHistory[i].RetiredAt;
							allTextBuilder.Add(detailRam.PasswordHistory[i].Value);
						}
					}

					if (detailRam.Sections != null)
					{
						foreach (var section in detailRam.Sections)
						{
							allTextBuilder.Add(section.Title);
							if (section.Fields == null) continue;
							foreach (var field in section.Fields)
							{
								allTextBuilder.Add(field.Title);
								switch (field.Value)
								{
									case string text:
										allTextBuilder.Add(text);
										break;
									case AddressRam address:
										allTextBuilder.Add(address.City);
										allTextBuilder.Add(address.Country);
										allTextBuilder.Add(address.State);
										allTextBuilder.Add(address.Street);
										allTextBuilder.Add(address.Zip);
										break;
								}
							}
						}
					}

					itemData.AllText = allTextBuilder.ToString();

					// When the history has no entries with a later retire time than zero, the
					// creation time stands in. For example, a history with retire times 0 and 1600
					// gives 1600. An empty history gives CreatedAt.
					var lastDateUpdatedForWatchtower = lastPasswordRetiredAt == 0 ? itemData.CreatedAt : lastPasswordRetiredAt;

					itemData.WatchtowerMessage = The.Watchtower.GetMessage(
						lastDateUpdatedForWatchtower, 
						itemData.Urls.Select(x => x.NakedDomain ?? ""));
				});
			}
			catch (OperationCanceledException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is ObjectDisposedException))
			{
			}

			NotifyResetted();

			Logger.LogInformation("indexed {count} items in {ms}", queue.Count(), stopwatch.Elapsed);
		}

		
		private void NotifyResetted()
		{
			// Listeners always run on the UI thread, even when this is called from the background
			// indexing task.
			The.AppHost.RunOnUIThread(() => Resetted?.Invoke(this, EventArgs.Empty));
		}


		#region Private Types
		
		
		sealed class ItemFromDatabase
		{
			public long AccountId { get; set; }
			public long Id { get; set; }
			public long VaultId { get; set; }
			public long FaveIndex { get; set; }
			public long Trashed { get; set; }

			public bool IsRefused { get; set; }
			public bool IsChanged { get; set; }

			public long CreatedAt { get; set; }
			public long UpdatedAt { get; set; }
			public string Uuid { get; set; }
			public string CategoryUuid { get; set; }

			public byte[] Overview { get; set; }
			public byte[] Details { get; set; }
		}
		
		#endregion
	}
}
