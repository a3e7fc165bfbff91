using System;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// What an <see cref="Account"/> holds of its row in the accounts table.
	/// </summary>
	internal abstract class AccountData : IDisposable
	{
		public long Id { get; }
		public string Title { get; protected set; }
		public string Email { get; protected set; }
		public string UserName { get; protected set; }
		public Uri Uri { get; protected set; }
		public string AccountUuid { get; protected set; }
		/// <summary>
		/// Type, state and billing status are fixed at construction; the fields above may be
		/// changed by subclasses.
		/// </summary>
		public string AccountType { get; }
		public string AccountState { get; }
		public string BillingStatus { get; }
		public byte[] IconBytes { get; protected set; }

		protected ILogger Logger { get; }
		protected bool IsDisposed { get; private set; }

		protected AccountData(AccountRow row)
		{
			if (row == null) throw new ArgumentNullException(nameof(row));

			Id = row.Id;
			// The logger category is the concrete type name, ":A" and the row id, e.g.
			// "TeamAccountData:A7" for row 7.
			Logger = The.LoggerFactory.CreateLogger($"{GetType().Name}:A{row.Id}");
			var account = new ImAccount(row);
			Title = account.Title;
			Email = account.Email;
			UserName = account.UserName;
			Uri = account.Uri;
			AccountUuid = account.Uuid;
			AccountType = account.Type;
			AccountState = account.State;
			BillingStatus = account.BillingStatus;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// The base only records the disposal in IsDisposed; overrides add their own release.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			IsDisposed = true;
		}
	}
}
