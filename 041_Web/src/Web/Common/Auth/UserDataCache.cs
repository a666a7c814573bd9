/*
 * Keeps IUserData entries under string keys in the process-wide MemoryCache.Default, behind a
 * single instance. Init must run before GetInstance returns anything but null, and only the first
 * Init call's timeout takes effect. Both expiry modes use that one timeout: with 20 minutes,
 * Default slides forward on each access, while AbsoluteExpiry ends 20 minutes after adding.
 */
using Ralsalia.Common;
using System;
using System.Runtime.Caching;

namespace Web.Common.Auth
{
    public class UserDataCache
    {
        private readonly TimeSpan defaultExpiration;
        private readonly MemoryCache cache;
        private static UserDataCache instance;

        private UserDataCache(TimeSpan defaultExpiration)
        {
            cache = MemoryCache.Default;
            this.defaultExpiration = defaultExpiration;
        }

        /// <summary>
        /// Counts every entry in MemoryCache.Default, including any stored there by other code.
        /// </summary>
        public long Count { get {
            return cache.GetCount();
        } }

        public IUserData AddUserData(string key, IUserData userData, UserDataCachePriority priority = UserDataCachePriority.Default)
        {
            var p = new CacheItemPolicy { Priority = CacheItemPriority.Default };
            switch (priority)
            {
                case UserDataCachePriority.Default:
                    p.SlidingExpiration = defaultExpiration;
                    break;
                case UserDataCachePriority.AbsoluteExpiry:
                    p.AbsoluteExpiration = (DateTimeOffset) DateTime.UtcNow.AddSeconds(defaultExpiration.TotalSeconds);
                    break;
            }

            // AddOrGetExisting returns null when the key was new, and returns the earlier value
            // when the key already existed; in that case the new userData is not stored.
            return cache.AddOrGetExisting(key, userData, p) as IUserData;
        }

        public IUserData GetUserData(string key)
        {
            return cache.Get(key) as IUserData;
        }

        public IUserData RemoveUserData(string key)
        {
            return cache.Remove(key) as IUserData;
        }

        public void Clear()
        {
            // Removes every key in the shared default cache, not only entries added through this
            // class.
            foreach (var item in cache)
            {
                cache.Remove(item.Key);
            }
        }

        public static void Init(TimeSpan timeout)
        {
            if (instance == null)
            {
                instance = new UserDataCache(timeout);
            }
        }

        public static UserDataCache GetInstance()
        {
            return instance;
        }
    }
}
