namespace Ralsalia.Server.Tools.MassOperation
{
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// A base layer and a set of app layers; two are equal when they name the same base layer and
    /// the same app layers, in any order, so devices that get the same layers share one batch.
    /// </summary>
    public class BaseAndAppIdentifiers
    {
        public ImageIdentifier biIdl;
        public HashSet<ImageIdentifier> appIds;

        public override bool Equals(object obj)
        {
            var other = obj as BaseAndAppIdentifiers;
            return other != null && Equals(biIdl, other.biIdl) &&
                   (appIds ?? new HashSet<ImageIdentifier>()).SetEquals(other.appIds ?? new HashSet<ImageIdentifier>());
        }

        public override int GetHashCode()
        {
            int hash = biIdl == null ? 0 : biIdl.GetHashCode();
            return appIds == null ? hash : appIds.Aggregate(hash, (current, id) => current ^ id.GetHashCode());
        }
    }
}
