/*
 * Holds the three results of converting program lists to Office GUIDs, each entry pairing a parsed
 * OfficeGuid with the program's display name.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict
{
    /// <summary>
    /// Result of the conversion from ARP to Office GUIDs
    /// </summary>
    public class ArpToOfficeConversion
    {
        /// <summary>
        /// The lists are stored by reference and the properties return them as they are, so a
        /// caller changing a returned list changes this conversion.
        /// </summary>
        private readonly List<KeyValuePair<OfficeGuid, string>> oldLayersGuids;

        private readonly List<KeyValuePair<OfficeGuid, string>> newLayersGuids;

        /// <summary>
        /// As built by ArpToOfficeConverter, this holds the CVD products minus any GUID that also
        /// appears in the old layers.
        /// </summary>
        private readonly List<KeyValuePair<OfficeGuid, string>> machineLayersGuids;

        public ArpToOfficeConversion(
            List<KeyValuePair<OfficeGuid, string>> oldLayersGuids, 
            List<KeyValuePair<OfficeGuid, string>> newLayersGuids,
            List<KeyValuePair<OfficeGuid, string>> machineLayersGuids)
        {
            this.oldLayersGuids = oldLayersGuids;
            this.newLayersGuids = newLayersGuids;
            this.machineLayersGuids = machineLayersGuids;
        }

        public List<KeyValuePair<OfficeGuid, string>> OldLayersGuids
        {
            get { return oldLayersGuids; }
        }

        public List<KeyValuePair<OfficeGuid, string>> NewLayersGuids
        {
            get { return newLayersGuids; }
        }

        public List<KeyValuePair<OfficeGuid, string>> MachineLayersGuids
        {
            get { return machineLayersGuids; }
        }
    }
}
