/*
 * Turns add/remove-program entries for the old layers, the new layers and the CVD into Office
 * GUIDs paired with display names. Each list goes through ConvertToGuids. The CVD list is also
 * filtered against every GUID found in the old layers, so the machine GUIDs only hold Office
 * products the old layers did not bring.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict
{
    /// <summary>
    /// Converts the installed programs of the old layers, the new layers and the CVD to Office GUIDs
    /// </summary>
    public class ArpToOfficeConverter : IArpToOfficeConverter
    {
        public ArpToOfficeConversion Convert(
            IEnumerable<AddRemoveProgram> oldLayersProgramList, 
            IEnumerable<AddRemoveProgram> newLayersProgramList,
            IEnumerable<AddRemoveProgram> cvdProgramsList)
        {
            var newLayersGuids = ConvertToGuids(newLayersProgramList, null);

            var oldLayersGuids = ConvertToGuids(oldLayersProgramList, null);
            // The old-layer GUIDs become the exclude list. Matching uses List.Contains, so it
            // relies on OfficeGuid's equality.
            var excludeList = new List<OfficeGuid>(oldLayersGuids.Count);
            foreach (var oldLayersGuid in oldLayersGuids)
            {
                excludeList.Add(oldLayersGuid.Key);
            }

            var machineGuids = ConvertToGuids(cvdProgramsList, excludeList);

            return new ArpToOfficeConversion(oldLayersGuids, newLayersGuids, machineGuids);
        }

        public List<KeyValuePair<OfficeGuid, string>> ConvertSingle(IEnumerable<AddRemoveProgram> programList)
        {
            return ConvertToGuids(programList, null);
        }

        private static List<KeyValuePair<OfficeGuid, string>> ConvertToGuids(
            IEnumerable<AddRemoveProgram> programsList,
            List<OfficeGuid> excludeList)
        {
            var guids = new List<KeyValuePair<OfficeGuid, string>>();
            // A null list yields an empty result rather than an error.
            if (programsList == null)
                return guids;

            foreach (var program in programsList)
            {
                // Entries without a product id are skipped, as are entries that are updates and
                // ids that OfficeGuidParser does not recognise (a null result).
                if (program.ProductId == null)
                    continue;
                if (program.IsUpdate())
                    continue;

                // The Guid constructor throws if the transformed id is not in a GUID format, and
                // nothing here catches that exception.
                var productGuid = new Guid(GuidTransformer.TransformToGuid(program.ProductId));
                var officeGuid = OfficeGuidParser.ParseGuid(productGuid);
                if (officeGuid == null)
                    continue;

                if (excludeList != null && excludeList.Contains(officeGuid))
                    continue;

                guids.Add(new KeyValuePair<OfficeGuid, string>(officeGuid, program.DisplayName));
            }
            return guids;
        }
    }
}
