using System;
using System.Linq;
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
		public string AccountType { get; }
		public string AccountState { get; }
		public string BillingStatus { get; }

		protected ILogger Logger { get; }
		protected bool IsDisposed { get; private set; }

		protected AccountData(AccountRow row)
		{
			if (row == null) throw new ArgumentNullException(nameof(row));

			Id = row.Id;
			Logger = The.LoggerFactory.CreateLogger($"{GetType().Name}:A{row.Id}");
			Title = row.TeamName;
			Email = The.AppHost.Normalize((row.UserEmail ?? "").Trim()).ToLowerInvariant();
			UserName = row.UserFirstName + " " + row.UserLastName;
			if (Uri.TryCreate(row.Server ?? "", UriKind.Absolute, out var uri))
			{
				Uri = uri;
			}
			AccountUuid = row.AccountUuid;
			AccountType = row.AccountType;
			AccountState = row.AccountState;
			BillingStatus = row.AccountBilling?.FirstOrDefault()?.Status;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			IsDisposed = true;
		}
	}
}
