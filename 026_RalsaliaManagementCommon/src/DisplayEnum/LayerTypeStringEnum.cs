/*
 * Maps layer-type value 0 to the localized base label and 1 to the localized app label.
 */
using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum {
    [Serializable]
    public class LayerTypeStringEnum: Ralsalia.Common.DisplayEnum<int> {
        public LayerTypeStringEnum() {
            Add(0, ManagementStrings.Base());
            Add(1, ManagementStrings.App());
        }
    }
}
