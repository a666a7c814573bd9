/*
 * Reads two Guid ids, which as value types default to Guid.Empty.
 */
using System;

namespace Ralsalia.Desktop.Tee
{
    public interface IVmInstanceIdentifier
    {
        void ReadVmtoolsIds();
        Guid InstanceId { get; }
        Guid SourceId { get; }
    }
}
