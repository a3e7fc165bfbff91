using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.OnePassword {
  /// <summary>
  /// Abstraction of the browser management system
  /// </summary>
  internal sealed class BrowserManager {

    /// <summary>
    /// A collection of Browser sessions associated by their process id
    /// </summary>
    private static readonly List<(int, BrowserSession)> Sessions = new List<(int, BrowserSession)>();

    /// <summary>
    /// An event listener used to check when the connection list has been changed
    /// </summary>
    public event Action ConnectionsListChanged;

    /// <summary>
    /// Returns all sessions associated to the provided process id
    /// </summary>
    public IEnumerable<BrowserSession> GetSessionsByProcessId(int processId) {
      // The results are copied with ToList inside the lock, so callers iterate a snapshot after
      // the lock is released.
      lock (Sessions) {
        return Sessions.Where(entry => entry.Item1 == processId).Select(entry => entry.Item2).ToList();
      }
    }

    /// <summary>
    /// Returns a session by an extension id (not to be confused with the process id)
    /// </summary>
    public BrowserSession GetSessionByExtId(string extId) {
      lock (Sessions) {
        // When several sessions share an extension id, the earliest added one is returned, and
        // null when none matches.
        return Sessions.Where(entry => entry.Item2.ExtId == extId).Select(entry => entry.Item2).FirstOrDefault();
      }
    }

    /// <summary>
    /// Returns information about every connected browser
    /// </summary>
    public List<ProcessInformation> GetConnectedBrowsers() {
      lock (Sessions) {
        return Sessions.Select(entry => entry.Item2.Connection.ProcessInformation).ToList();
      }
    }

    /// <summary>
    /// Returns every session
    /// </summary>
    public List<BrowserSession> GetAllSessions() {
      lock (Sessions) {
        return Sessions.Select(entry => entry.Item2).ToList();
      }
    }

    /// <summary>
    /// Requests an refresh for connected browsers</br> This should be called when a extension is connected or disconnected
    /// </summary>
    public void RequestRefresh() => ConnectionsListChanged?.Invoke();

    /// <summary>
    /// Stores the connection and associated information
    /// </summary>
    public void Add(BrowserSession session) {
      lock (Sessions) {
        // The process id is captured when the session is added, and one process may own several
        // sessions.
        Sessions.Add((session.Connection.ProcessInformation.ProcessId, session));
      }
      // The event is raised after the lock is released, so handlers never run while the list is
      // locked.
      ConnectionsListChanged?.Invoke();
    }

    /// <summary>
    /// Removes the connection from the browser list
    /// </summary>
    public void Remove(IBrowserConnection connection) {
      lock (Sessions) {
        // The loop walks backwards so RemoveAt does not shift entries that are still to be
        // checked, and it drops every session holding this exact connection.
        for (int i = Sessions.Count - 1; i >= 0; i--) {
          if (ReferenceEquals(Sessions[i].Item2.Connection, connection)) Sessions.RemoveAt(i);
        }
      }

      // The event is raised even when no session matched.
      ConnectionsListChanged?.Invoke();
    }
  }
}
