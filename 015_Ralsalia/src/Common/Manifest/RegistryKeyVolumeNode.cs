using Ralsalia.Desktop.Common;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// A volume node that is created from a registry hive, a "virtualized root", which is a <see cref="RegistryKeyNode" />.    
    /// </summary>     
    public sealed class RegistryKeyVolumeNode : RegistryKeyNode
    {
        /// <summary>
        /// Has no parent, so it is the root of the tree built from keyPath.
        /// </summary>
        public RegistryKeyVolumeNode(string keyPath, IHiveSieve sieve)
            : base(keyPath, null, sieve)
        { }

        /// <summary>
        /// Only the reported type differs from an ordinary key node.
        /// </summary>
        override public EntryType Type { get { return EntryType.REG_VOLUME; } }
    }
}
