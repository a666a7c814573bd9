/*
 * Declares a converter from add/remove program lists to Office data. One call takes the old-layer,
 * new-layer and CVD lists together; the other maps a single list to pairs of Office GUID and text.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict
{
	public interface IArpToOfficeConverter
	{
		ArpToOfficeConversion Convert(IEnumerable<AddRemoveProgram> oldLayersProgramList, IEnumerable<AddRemoveProgram> newLayersProgramList, IEnumerable<AddRemoveProgram> cvdProgramsList);
		List<KeyValuePair<OfficeGuid, string>> ConvertSingle(IEnumerable<AddRemoveProgram> programList);
	}
}
