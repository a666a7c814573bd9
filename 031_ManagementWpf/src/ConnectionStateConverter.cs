using System;
using System.Globalization;
using System.Windows.Data;
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic;

namespace Management.Wpf {
    /// <summary>Represents a ConnectionStateConverter</summary>
    public class ConnectionStateConverter : IValueConverter {
        /// <summary>
        /// Converts a value to its connection state icon.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">Additional data.</param>
        /// <param name="culture">Culture data.</param>
        /// <returns>The converted value.</returns>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture) {
            // The direct cast throws on null or on any other type, so this converter must only be
            // bound to PotentinalBranchReflectorInfo items.
            PotentinalBranchReflectorInfo info = (PotentinalBranchReflectorInfo) value;
            // Attributes is read as a ContainerState; only Connected counts as connected, every
            // other state is shown as disconnected.
            if(((ContainerState) info.Attributes).Equals(ContainerState.Connected)) {
                // Any nonzero State is treated as suspended, so the icon has four combinations:
                // connected or not, each with or without suspension.
                if(info.State != 0) {
                    return IconsList.CVD_CONNECTED_SUSPENDED;
                } else {
                    return IconsList.CVD_CONNECTED;
                }
            } else {
                if(info.State != 0) {
                    return IconsList.CVD_DISCONNECTED_SUSPENDED;
                } else {
                    return IconsList.CVD_DISCONNECTED;
                }
            }
        }

        /// <summary>
        /// Conversion back is not supported.
        /// </summary>
        /// <param name="value">The value to convert back.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">Additional data.</param>
        /// <param name="culture">Culture data.</param>
        /// <returns>Always null.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
