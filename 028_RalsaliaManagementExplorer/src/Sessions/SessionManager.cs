/*
 * Keeps one session per user in a SyncDictionary and expires sessions idle for more than an hour.
 * Pruning is lazy and happens whenever a session is created or looked up.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Time;

namespace Ralsalia.Management.Explorer.Sessions
{
	public class SessionManager : ISessionManager
	{
		public static readonly TimeSpan TimeoutTime = new TimeSpan(1, 0, 0);

		private readonly ITimeService timeService;

		private readonly SyncDictionary<User, Session> sessions = new SyncDictionary<User, Session>();

		/// <summary>
		/// Lower bound on the LastUpdateTime of every kept session, used to skip scans; MinValue
		/// forces the next scan.
		/// </summary>
		private DateTime oldestSession = DateTime.MinValue;

		public SessionManager(ITimeService timeService)
		{
			this.timeService = timeService;
		}

		public Session CreateSession(User user)
		{
			var currentTime = timeService.UtcNow;
			CleanOldSessions(currentTime);
			var session = new Session(user, currentTime);
			// Replaces any existing session for this user, and the old session's ActiveCvds go
			// with it.
			sessions[user] = session;
			return session;
		}

		public Session FindOrCreateSession(User user)
		{
			// Locking sessions keeps lookup and insert atomic, so two concurrent calls for one
			// user do not both add.
			lock (sessions)
			{
				DateTime currentTime = timeService.UtcNow;
				CleanOldSessions(currentTime);
				Session session;
				if (sessions.TryGetValue(user, out session))
				{
					session.LastUpdateTime = currentTime;
					return session;
				}
				session = new Session(user, currentTime);
				sessions.Add(user, session);
				return session;
			}
		}

		private void CleanOldSessions(DateTime currentTime)
		{
			lock (sessions)
			{
				// Example: with the oldest activity at T, a call at T+30 min returns here and a
				// call at T+60 min scans.
				if (currentTime < oldestSession+TimeoutTime)
				{
					return;
				}
				oldestSession = DateTime.MaxValue;
				DateTime oldestTime = currentTime - TimeoutTime; 
				// Keys are collected first and removed after the loop, so the collection is not
				// changed while it is being enumerated.
				var keysToRemove = new List<User>();
				foreach (var session in sessions)
				{
					DateTime lastUpdateTime = session.Value.LastUpdateTime;
					if (lastUpdateTime < oldestTime)
					{
						keysToRemove.Add(session.Key);
					}
					else if (oldestSession > lastUpdateTime)
					{
						oldestSession = lastUpdateTime;
					}
				}
				foreach (User keyToRemove in keysToRemove)
				{
					sessions.Remove(keyToRemove);
				}
				if (sessions.Count == 0)
				{
					oldestSession = DateTime.MinValue;
				}
			}
		}
	}
}
