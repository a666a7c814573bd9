/*
 * Wraps one registry value as extra node information whose type is RegistryValue and whose text is
 * the value's own ToString result.
 */
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Configurator
{
    class RegistryValueNodeInfo : ExtraNodeInfo
    {
        private NativeRegistryValue value;
        public RegistryValueNodeInfo(NativeRegistryValue value)
        {
            this.value = value;
        }
        #region Overrides of ExtraNodeInfo

        public override ExtraNodeInfoType Type
        {
            get { return ExtraNodeInfoType.RegistryValue; }
        }

        #endregion


        public override string ToString()
        {
            return value.ToString();
        }
    }
}
