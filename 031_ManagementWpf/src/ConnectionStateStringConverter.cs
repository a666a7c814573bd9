using System;
using System.Globalization;
using System.Windows.Data;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf {
    /// <summary>
    /// Converts a <see cref="PotentinalBranchReflectorInfo">PotentinalBranchReflectorInfo</see> to a
    /// connection status String.
    /// </summary>
    public class ConnectionStateStringConverter : IValueConverter {
        /// <summary>
        /// Converts a value to its String representation.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">Additional data.</param>
        /// <param name="culture">Culture data.</param>
        /// <returns>The converted value.</returns>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture) {
            // Unlike the icon converter, this string form uses the same cast and so also throws on
            // null or a foreign type.
            PotentinalBranchReflectorInfo info = (PotentinalBranchReflectorInfo) value;
            String result;
            // The connected and disconnected tests must stay in step with ConnectionStateConverter
            // so the text matches the icon.
            if(((ContainerState) info.Attributes).Equals(ContainerState.Connected)) {
                result = ManagementStrings.Connected();
                if(info.State != 0) {
                    // A nonzero State appends the suspended word after a space, for example
                    // "Connected suspended".
                    return result + " " + ManagementStrings.suspended();
                }
                return result;
            }
            result = ManagementStrings.Disconnected();
            if(info.State != 0) {
                return result + " " + ManagementStrings.suspended();
            }
            return result;            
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
