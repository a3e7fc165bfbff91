/*
 * Keeps a registry of browser sessions that is shared by the whole process, each entry keyed by
 * its connection's process id at the moment it was added. Listeners learn through
 * ConnectionsListChanged when the registry changes or a refresh is asked for. Every query copies
 * its result while holding the lock, so callers can enumerate it while other threads add or remove
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword.Browsers {
    public sealed class BrowserManager {
        /// <summary>
        /// Static, so every BrowserManager instance shares one list, while ConnectionsListChanged
        /// belongs to each instance. The list itself is the lock for all access, and the same
        /// session can be added more than once.
        /// </summary>
        private static readonly List<(int ProcessId, IBrowserSession Session)> Sessions = new List<(int, IBrowserSession)>();

        public event Action ConnectionsListChanged;

        public IEnumerable<IBrowserSession> GetSessionsByProcessId(int processId) {
            lock (Sessions) {
                return Sessions
                    .Where(entry => entry.ProcessId == processId)
                    .Select(entry => entry.Session)
                    .ToList();
            }
        }

        /// <summary>
        /// Returns null when nothing matches; when several match, the earliest added wins.
        /// </summary>
        public IBrowserSession GetSessionByExtId(string extId) {
            lock (Sessions) {
                return Sessions
                    .Where(entry => entry.Session.ExtId == extId)
                    .Select(entry => entry.Session)
                    .FirstOrDefault();
            }
        }

        public List<IProcessInformation> GetConnectedBrowsers() {
            lock (Sessions) {
                return Sessions
                    .Select(entry => entry.Session.Api.Connection.ProcessInformation)
                    .ToList();
            }
        }

        public List<IBrowserSession> GetAllSessions() {
            lock (Sessions) {
                return Sessions
                    .Select(entry => entry.Session)
                    .ToList();
            }
        }

        public void RequestRefresh() {
            this.ConnectionsListChanged?.Invoke();
        }

        /// <summary>
        /// Reads the process id once, when the session is added. The event is raised after the lock
        /// is released, so handlers run without holding it.
        /// </summary>
        public void Add(IBrowserSession session) {
            lock (Sessions) {
                Sessions.Add((session.Api.Connection.ProcessInformation.ProcessId, session));
            }

            this.ConnectionsListChanged?.Invoke();
        }

        /// <summary>
        /// Removes the sessions of this connection only; other connections of the same process stay.
        /// </summary>
        public void Remove(IBrowserConnection connection) {
            lock (Sessions) {
                // Walks backwards so RemoveAt does not shift entries that have not been checked
                // yet. Connections are matched by reference, and the event is raised even when
                // nothing was removed.
                for (int i = Sessions.Count - 1; i >= 0; i--) {
                    if (ReferenceEquals(Sessions[i].Session.Api.Connection, connection)) {
                        Sessions.RemoveAt(i);
                    }
                }
            }

            this.ConnectionsListChanged?.Invoke();
        }
    }
}
