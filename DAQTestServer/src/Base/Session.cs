/*
 * Session holds one client's login: the user, the client version and two local timestamps.
 * SessionTable keys sessions by Guid and locks the dictionary in every member, so logins, lookups
 * and sweeps can run on different threads. Expiry is checked in two places. Get drops an expired
 * session when it is asked for, and otherwise refreshes LastAccessTime through Touch.
 * RemoveExpired sweeps the whole table and returns what it removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Test.Base;

namespace MelviRix.Server.Base
{
    /// <summary>
    /// One client's login: the user, when it logged in and when it last called the server
    /// </summary>
    public class Session
    {
        public Guid ID { get; private set; }
        public User User { get; private set; }
        public Version ClientVersion { get; private set; }
        public DateTime LoginTime { get; private set; }
        public DateTime LastAccessTime { get; private set; }

        public Session(User user, Version clientVersion)
        {
            // A new Guid for each login, so two logins of the same user are separate sessions with
            // separate timeouts.
            ID = Guid.NewGuid();
            User = user;
            ClientVersion = clientVersion;
            LoginTime = DateTime.Now;
            LastAccessTime = LoginTime;
        }

        public void Touch()
        {
            LastAccessTime = DateTime.Now;
        }

        public override string ToString()
        {
            // One tab-separated line: id, user name, login time, last access time, client version.
            // User must not be null here or this throws.
            return string.Format("{0}\t{1}\t{2:yyyy-MM-dd HH:mm:ss}\t{3:yyyy-MM-dd HH:mm:ss}\t{4}",
                ID, User.Name, LoginTime, LastAccessTime, ClientVersion);
        }
    }

    /// <summary>
    /// The sessions of the logged-in clients. A session that has not called the server for longer
    /// than the timeout is removed by RemoveExpired.
    /// </summary>
    public class SessionTable
    {
        private readonly Dictionary<Guid, Session> sessions = new Dictionary<Guid, Session>();
        private readonly TimeSpan timeout;

        public SessionTable(TimeSpan timeout)
        {
            this.timeout = timeout;
        }

        public int Count
        {
            get
            {
                lock (sessions)
                {
                    return sessions.Count;
                }
            }
        }

        public void Add(Session session)
        {
            lock (sessions)
            {
                // Assigning through the indexer replaces a session with the same ID instead of
                // throwing as Dictionary.Add would.
                sessions[session.ID] = session;
            }
        }

        /// <summary>
        /// Returns the removed session, or null when the id is unknown.
        /// </summary>
        public Session Remove(Guid id)
        {
            lock (sessions)
            {
                Session session;
                if (sessions.TryGetValue(id, out session))
                {
                    sessions.Remove(id);
                }
                return session;
            }
        }

        /// <summary>
        /// The live session of that id, marked as used now; null when there is none
        /// </summary>
        public Session Get(Guid id)
        {
            lock (sessions)
            {
                Session session;
                if (sessions.TryGetValue(id, out session))
                {
                    // The test is strictly greater. With a 120 s timeout, a session last used
                    // exactly 120 s ago is still live; at 121 s it is removed. Because a live
                    // session is touched below, each successful lookup extends its life.
                    if (DateTime.Now - session.LastAccessTime > timeout)
                    {
                        sessions.Remove(id);
                        return null;
                    }
                    session.Touch();
                }
                return session;
            }
        }

        public List<Session> RemoveExpired()
        {
            lock (sessions)
            {
                DateTime now = DateTime.Now;
                // ToList materializes the expired sessions before removing them, since removing
                // from the dictionary while enumerating Values would throw.
                List<Session> expired = sessions.Values.Where(s => now - s.LastAccessTime > timeout).ToList();
                expired.ForEach(s => sessions.Remove(s.ID));
                return expired;
            }
        }

        public List<Session> GetAll()
        {
            lock (sessions)
            {
                // Returns a copy of the list, so callers can enumerate it without holding the
                // lock. The Session objects themselves are still shared.
                return sessions.Values.ToList();
            }
        }
    }
}
