/*
 * Builds a diagnostics report as a stream of HTML fragments and either writes it to a chosen file
 * or copies it to the clipboard. GetEntries is a lazy iterator that both outputs share: it emits a
 * stylesheet, a contents list, tables read from the local database and configuration, then
 * event-log tables. StartTable, TableRow and FormatEntry produce the individual markup pieces. The
 * database context and the extra event log stay open only while enumeration is inside their
 * blocks, and both are disposed when enumeration finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using TalroNix.OnePassword.Core;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace TalroNix.OnePassword.Framework {
  internal sealed class LogExporter {
    #region Report

    public async Task SaveToFileAsync() {
      // The Unix-seconds suffix gives reports saved in different seconds different default names.
      var suggestedFileName = $"Diagnostics for {App.Current.Title} v{App.Current.VersionString} {DateTimeOffset.Now.ToUnixTimeSeconds()}.html";

      var saveFileDialog = new SaveFileDialog {
        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        DefaultExt = ".html",
        Filter = "HTML files|*.html|All files|*.*",
        FileName = suggestedFileName,
      };

      // ShowDialog returns a nullable bool, so cancelling or closing the dialog writes nothing.
      if (saveFileDialog.ShowDialog() == true) {
        // The whole report, including the database queries and event-log reads, is enumerated on a
        // thread-pool thread instead of the caller's thread.
        await Task.Run(() => {
          // Disposing the writer also closes the dialog's stream, so the file is complete before
          // its location is opened below.
          using (var writer = new StreamWriter(saveFileDialog.OpenFile())) {
            foreach (var entry in GetEntries())
              writer.WriteLine(entry);
          }
        });

        The.AppHost.OpenFileLocation(saveFileDialog.FileName);
      }
    }

    #endregion

    #region Analytics

    /// <summary>
    /// A null cssTable gives a plain table; the "log" class activates the nowrap rule on the time
    /// column.
    /// </summary>
    private static string StartTable(string cssTable, params string[] columns) {
      var result = new StringBuilder(cssTable != null ? $"<table class='{cssTable}'><tr>" : "<table><tr>");

      foreach (var column in columns)
        result.Append($"<th>{column}</th>");

      result.Append("</tr>");

      return result.ToString();
    }

    /// <summary>
    /// Each value goes in through its string form, and null becomes an empty cell; callers
    /// HTML-encode any values that need escaping before passing them.
    /// </summary>
    private static string TableRow(params object[] columns) {
      var result = new StringBuilder("<tr>");

      foreach (var column in columns)
        result.Append($"<td>{column}</td>");

      result.Append("</tr>");

      return result.ToString();
    }

    #endregion

    #region Entries

    /// <summary>
    /// Each yielded string is one line of the report, so the sequence can be joined or written line
    /// by line.
    /// </summary>
    private IEnumerable<string> GetEntries() {
      yield return "<!DOCTYPE html><html lang='en'><head><style>\r\n" +
                   "body { font-family: Consolas; background: #cccccc; margin: 0; padding: 40px }\r\n" +
                   "table { background: #f6f6f6; border-collapse: collapse; }\r\n" +
                   "tr:nth-child(odd) { background: #e9e9e9 }\r\n" +
                   "th { background: #1a8cff; color: #fcfcfc; padding: 8px; }\r\n" +
                   "td { padding: 8px; vertical-align: top; }\r\n" +
                   ".log td:nth-child(2) { white-space: nowrap; }\r\n" +
                   ".w > td:nth-child(1) { background: #ffee99; }\r\n" +
                   ".w > td:nth-child(2) { background: #ffee99; }\r\n" +
                   ".e > td:nth-child(1) { background: #e6735c; }\r\n" +
                   ".e > td:nth-child(2) { background: #e6735c; }\r\n" +
                   "</style></head><body>";

      // Summary

      yield return "<h1>1Password 6.5.401 Diagnostics Report</h1>";

      yield return "<ul>";
      yield return "<li><a href='#analytics'>Analytics</a></li>";

      yield return "<ul>";
      yield return "<li><a href='#accounts'>Accounts</a></li>";
      yield return "<li><a href='#vaults'>Vaults</a></li>";
      yield return "<li><a href='#items'>Items</a></li>";
      yield return "<li><a href='#syncerrors'>Sync Errors</a></li>";

      yield return "<li><a href='#config'>Configuration</a></li>";

      yield return "</ul>";

      yield return $"<li><a href='#opwlog'>{App.Current.EventLog.LogDisplayName} log content</a></li>";

      if (App.Current.EventLog.Log != "Application")
        yield return "<li><a href='#applicationlog'>Application log content</a></li>";

      yield return "</ul>";

      // Analytics

      yield return $"<h2 id='analytics'>Analytics</h2>";

      // The context is created on first enumeration and is disposed only once the enumeration
      // moves past this block or the caller disposes the iterator.
      using (var context = new LocalContext()) {
        var accounts = context.Accounts.Include(x => x.AccountBilling)
                              .OrderBy(x => x.Id)
                              .ToList();

        yield return $"<h3 id='accounts'>{accounts.Count:n0} accounts</h3>";

        yield return StartTable(null, "id", "account uuid", "type", "state", "billing status", "capacity", "used",
                                "freeze at", "server");

        foreach (var account in accounts) {
          // Only the first billing row is shown; with none, the billing columns stay empty.
          var billing = account.AccountBilling.FirstOrDefault();

          // A missing billing row and a zero freeze time both give 0, which renders as a blank
          // cell rather than a formatted time.
          var freezeAt = billing?.AccountWillFreezeAt ?? 0;

          yield return TableRow(account.Id,
                                account.AccountUuid,
                                account.AccountType,
                                account.AccountState,
                                billing?.Status,
                                billing?.StorageCapacity,
                                billing?.StorageUsed,
                                freezeAt == 0 ? "" : UnixSeconds.GeneralDateShortTime(freezeAt),
                                account.Server);
        }

        yield return "</table>";

        var vaults = context.Vaults.OrderBy(x => x.Id)
                            .Include(x => x.VaultAccess)
                            .ToList();

        yield return $"<h3 id='vaults'>{vaults.Count:n0} vaults</h3>";

        yield return StartTable(null, "id", "account", "type", "items", "permissions");

        foreach (var vault in vaults) {
          // Runs a separate count query for each vault while the table is being produced.
          var count = context
                     .Items.Count(x => x.VaultId == vault.Id);

          var accessRow = vault.VaultAccess.FirstOrDefault();

          // With no access row, an Acl of 0 is used, and the cell shows the resulting object's
          // string form.
          var permissions = new VaultPermissions(accessRow?.Acl ?? 0, false);

          yield return TableRow(
            vault.Id,
            vault.AccountId,
            vault.Type,
            count,
            permissions);
        }

        yield return "</table>";

        yield return "<h3 id='items'>Items</h3>";

        yield return StartTable(null, "vault", "items", "is modified",
                                "rejection build", "rejection reason");

        // Produces one row per distinct combination of vault, rejected build, rejection reason and
        // edit state, with the number of items in it. For example, three items in vault 5 with no
        // rejection, one of them locally edited, give two rows: count 2 unmarked and count 1
        // "modified".
        foreach (var group in context.Items
                                     .Select(item => new { item, isModified = item.LocalEditCount != 0 })
                                     .GroupBy(x => new { x.item.VaultId, x.item.RejectedBuildVersion, x.item.RejectionReason, x.isModified }, x => x.item)
                                     .OrderBy(g => g.Key.VaultId)
                                     .ThenBy(g => g.Key.RejectedBuildVersion)
                                     .ThenBy(g => g.Key.RejectionReason)
                                     .ThenBy(g => g.Key.isModified)
                                     .Select(g => TableRow(g.Key.VaultId,
                                                           g.Count(),
                                                           g.Key.isModified ? "modified" : "",
                                                           g.Key.RejectedBuildVersion != null ? g.Key.RejectedBuildVersion.ToString() : WebUtility.HtmlEncode("<null>"),
                                                           WebUtility.HtmlEncode(g.Key.RejectionReason ?? "<null>"))))
          yield return group;

        yield return "</table>";

        yield return "<h3 id='syncerrors'>Sync Errors</h3>";

        yield return StartTable(null, "vault", "item uuid", "version", "edit",
                                "build", "reason");

        // An item is listed when it has a non-empty rejection reason or a rejected build that is
        // neither null nor 0.
        foreach (var row in context.Items
                                   .Where(item => (item.RejectionReason != null && item.RejectionReason != "") ||
                                                  (item.RejectedBuildVersion != null &&
                                                   item.RejectedBuildVersion != 0))
                                   .Select(item => TableRow(item.VaultId,
                                                            item.Uuid,
                                                            item.Version,
                                                            item.LocalEditCount,
                                                            item.RejectedBuildVersion,
                                                            WebUtility.HtmlEncode(item.RejectionReason))))
          yield return row;

        yield return "</table>";

        yield return "<h3 id='config'>Configuration</h3>";

        yield return StartTable(null, "parameter", "value");

        // Keys whose value is null, empty or whitespace are left out.
        foreach (var row in from entry in The.Configuration.AsEnumerable()
                            where !string.IsNullOrWhiteSpace(entry.Value)
                            select TableRow(entry.Key, entry.Value))
          yield return row;

        yield return "</table>";
      }

      // Log

      yield return $"<h2 id='opwlog'>{App.Current.EventLog.LogDisplayName} log content</h2>";

      yield return StartTable("log", "id", "time", "message");

      // ToList snapshots the entries before any rows are yielded.
      foreach (var entry in App.Current.EventLog.Entries.Cast<EventLogEntry>().ToList())
        yield return FormatEntry(entry);

      yield return "</table>";

      if (App.Current.EventLog.Log != "Application") {
        // The "Application" log is opened only for this section and is disposed when enumeration
        // leaves it.
        using (var applicationLog = new EventLog("Application")) {
          yield return $"<h2 id='applicationlog'>Application log content</h2>";

          yield return StartTable("log", "id", "time", "message");

          // Keeps only Error entries from the ".NET Runtime" source with instance id 1026 whose
          // message mentions the application's namespace name.
          foreach (var entry in applicationLog.Entries.Cast<EventLogEntry>()
                                              .Where(entry => entry.EntryType == EventLogEntryType.Error
                                                              && entry.InstanceId == 1026
                                                              && entry.Source == ".NET Runtime"
                                                              && entry.Message.Contains("OnePassword")).ToList())
            yield return FormatEntry(entry);

          yield return "</table>";
        }
      }

      yield return "</body></html>";
    }

    /// <summary>
    /// The row class is "e", "w" or "i"; the stylesheet colours the first two cells of "e" and "w"
    /// rows, and "i" rows keep the default striping. A null preamble interpolates as nothing.
    /// </summary>
    private static string FormatEntry(EventLogEntry entry) {
      string cssClass;
      string preamble;

      switch (entry.EntryType) {
      case EventLogEntryType.Error:
        cssClass = "e";
        preamble = "error<br>";

        break;
      case EventLogEntryType.Warning:
        cssClass = "w";
        preamble = "warning<br>";

        break;
      default:
        cssClass = "i";
        preamble = null;

        break;
      }

      return $"<tr class='{cssClass}'><td>{preamble}{entry.InstanceId}</td>" +
             $"<td>{entry.TimeGenerated.ToUniversalTime():u}</td>" +
             $"<td><div class='m'>{WebUtility.HtmlEncode(entry.Message)}</div></td></tr>";
    }

    #endregion

    #region Contents

    public void CopyToClipboard() {
      // Unlike SaveToFileAsync, this enumerates the whole report synchronously on the calling
      // thread.
      var contents = string.Join(Environment.NewLine, GetEntries());

      The.AppHost.CopyToClipboard(contents);
    }

    #endregion
  }
}
