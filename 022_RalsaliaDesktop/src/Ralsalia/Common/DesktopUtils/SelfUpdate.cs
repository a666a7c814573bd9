namespace Ralsalia.Common.DesktopUtils
{
    using System.Collections.Generic;

    /// <summary>
    /// Hard link volume map, maps between volumes and their indecis maps.
    /// </summary>
    public class HardLinkVolumeMap : Dictionary<char, HardLinkIndexMap> 
    {
    }

    /// <summary>
    /// Hard link index map, maps between indecis and hard links.
    /// </summary>
    public class HardLinkIndexMap : Dictionary<long, HashSet<string>>
    {
    }
}
