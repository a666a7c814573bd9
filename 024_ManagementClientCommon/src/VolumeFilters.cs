/*
 * Declares parser types for volume columns, each bound to its ElementProperties key with
 * InputParserType. The classes add no members. The id is parsed as an int and the Cvd count as a
 * long, capacity and free space as floats, text columns as strings, and state, user state and type
 * as two-argument display enums.
 */
using System.Windows.Forms;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    #region API

    [InputParserType(ElementProperties.VOLUME_ID)]
    public class VolumeIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.VOLUME_NAME)]
    public class VolumeNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.VOLUME_DESCRIPTION)]
    public class VolumeDescriptionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.VOLUME_PATH)]
    public class VolumePathInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Capacity and free space both use the float base.
    /// </summary>
    [InputParserType(ElementProperties.VOLUME_CAPACITY)]
    public class VolumeCapacityInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.VOLUME_FREE_SPACE)]
    public class VolumeFreeSpaceInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.VOLUME_CVDS)]
    public class VolumeCvdsInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// This file does not import Ralsalia.Common.SerializedObjects, so VolumeState, VolumeUserState
    /// and VolumeType are written fully qualified as the second type arguments.
    /// </summary>
    [InputParserType(ElementProperties.VOLUME_STATE)]
    public class VolumeStateInputParser : DisplayEnumInputParser<VolumeStateStringEnum, Ralsalia.Common.SerializedObjects.VolumeState>
    {
    }

    [InputParserType(ElementProperties.VOLUME_USER_STATE)]
    public class VolumeUserStateInputParser : DisplayEnumInputParser<VolumeUserStateStringEnum, Ralsalia.Common.SerializedObjects.VolumeUserState>
    {
    }

    [InputParserType(ElementProperties.VOLUME_VOLUME_TYPE)]
    public class VolumeVolumeTypeInputParser : DisplayEnumInputParser<VolumeTypeStringEnum, Ralsalia.Common.SerializedObjects.VolumeType>
    {
    }

    #endregion
}
