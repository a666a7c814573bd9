/*
 * Holds one user's session: the user, the last activity time that SessionManager uses for expiry,
 * and a mutable set of active CVD ids.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Explorer.Sessions
{
	public class Session
	{
		private readonly User user;

		public DateTime LastUpdateTime { get; set; }

		private readonly HashSet<PvdId> activeCvds = new HashSet<PvdId>();
		public Session(User user, DateTime createTime)
		{
			this.user = user;
			LastUpdateTime = createTime;
		}

		public User User
		{
			get { return user; }
		}

		/// <summary>
		/// Returns the live set, not a copy, and HashSet is not thread-safe.
		/// </summary>
		public HashSet<PvdId> ActiveCvds
		{
			get { return activeCvds; }
		}
	}
}
