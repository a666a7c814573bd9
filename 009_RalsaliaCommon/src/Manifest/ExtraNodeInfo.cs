using System;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Base type for optional per-node data; each kind is identified by its Type.
    /// </summary>
    public abstract class ExtraNodeInfo
    {
        /// <summary>
        /// Gets node info type.
        /// </summary>
        public abstract ExtraNodeInfoType Type { get; }

        /// <summary>
        /// Compares this extra node info to other.
        /// </summary>
        /// <param name="other">Info to compare with.</param>
        /// <returns>True if compared info are equal; false otherwise.</returns>
        public virtual bool Compare(ExtraNodeInfo other)
        {
            // The base compares type only; kinds that carry data override this to compare their
            // content.
            return Type == other.Type;
        }
    }
}
