/*
 * Declares a store for a single static minimal set kept as raw bytes, which can be added, read
 * back as content, or removed.
 */
using Ralsalia.Common;
using Ralsalia.Server.Common.Management.Server.Server.Reports.BaseIntegrity;
using Ralsalia.Server.Common.Management.Server.Server.Reports.Module;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IStaticMinimalSetStore
    {
        bool AddStaticMinimalSet(byte[] payload);
        byte[] GetStaticMinimalSetContent();
        void RemoveStaticMinimalSet();
    }
}
