using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Writes the local user map that the user-state migration script reads: one line per
    /// profile, its user name and SID separated by a tab.
    /// </summary>
    public class UsmtShim
    {
        public static void WriteLocalUserMap(UserProfile[] profiles, string path)
        {
            string[] lines = profiles.Select(profile => profile.UserName + "\t" + profile.Sid).ToArray();
            System.IO.File.WriteAllLines(path, lines);
        }
    }
}
