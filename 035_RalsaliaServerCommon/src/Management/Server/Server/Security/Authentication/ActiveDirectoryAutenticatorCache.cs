using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Server.Common.Management.Server.Server.Security.Authentication
{
    /// <summary>
    /// Remembers, per role and user SID, whether the user is in the role, so the directory is
    /// asked once; a role's answers are dropped when its members change.
    /// </summary>
    public class ActiveDirectoryAutenticatorCache : IActiveDirectoryAutenticatorCache
    {
        private readonly IDictionary<KeyValuePair<string, string>, bool> results = new Dictionary<KeyValuePair<string, string>, bool>();

        public bool? GetCachedResult(string role, string sid)
        {
            lock (results)
            {
                bool result;
                return results.TryGetValue(Key(role, sid), out result) ? result : (bool?)null;
            }
        }

        public void StoreCachedResult(string role, string sid, bool result)
        {
            lock (results)
            {
                results[Key(role, sid)] = result;
            }
        }

        public void Clear()
        {
            lock (results)
            {
                results.Clear();
            }
        }

        public void ClearByRole(string role)
        {
            lock (results)
            {
                foreach (var key in results.Keys.Where(x => x.Key == role).ToList())
                {
                    results.Remove(key);
                }
            }
        }

        private static KeyValuePair<string, string> Key(string role, string sid)
        {
            return new KeyValuePair<string, string>(role, sid);
        }
    }
}
