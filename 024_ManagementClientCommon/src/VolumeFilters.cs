using System.Windows.Forms;
using Management.ClientCommon.ExtControls;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Volume ids are int, while the CVD count is long.
    /// </summary>
    [InputParserType(ElementProperties.VolumeIdInputParser)]
    public class VolumeIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.VolumeNameInputParser)]
    public class VolumeNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.VolumeDescriptionInputParser)]
    public class VolumeDescriptionInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The path is matched as plain text, with no path handling.
    /// </summary>
    [InputParserType(ElementProperties.VolumePathInputParser)]
    public class VolumePathInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Capacity and free space use float parsing, so fractional sizes are accepted.
    /// </summary>
    [InputParserType(ElementProperties.VolumeCapacityInputParser)]
    public class VolumeCapacityInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.VolumeFreeSpaceInputParser)]
    public class VolumeFreeSpaceInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.VolumeCvdsInputParser)]
    public class VolumeCvdsInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// The state, user state and type enums are named with their full namespace qualifier.
    /// </summary>
    [InputParserType(ElementProperties.VolumeStateInputParser)]
    public class VolumeStateInputParser : DisplayEnumInputParser<VolumeStateStringEnum, Ralsalia.Common.SerializedObjects.VolumeState>
    {
    }

    /// <summary>
    /// The user state is a separate enum from the volume state, with its own display strings.
    /// </summary>
    [InputParserType(ElementProperties.VolumeUserStateInputParser)]
    public class VolumeUserStateInputParser : DisplayEnumInputParser<VolumeUserStateStringEnum, Ralsalia.Common.SerializedObjects.VolumeUserState>
    {
    }

    [InputParserType(ElementProperties.VolumeVolumeTypeInputParser)]
    public class VolumeVolumeTypeInputParser : DisplayEnumInputParser<VolumeTypeStringEnum, Ralsalia.Common.SerializedObjects.VolumeType>
    {
    }

    #endregion
}
