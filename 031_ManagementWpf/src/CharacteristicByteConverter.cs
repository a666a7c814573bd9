using System;
using System.Globalization;
using System.Windows.Data;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf {
    /// <summary>
    /// Converts a <see cref="SingleCharacteristic">SingleCharacteristic</see> to a
    /// numeric Byte value.
    /// </summary>
    public class CharacteristicByteConverter : IValueConverter {
        /// <summary>
        /// Raw byte counts are divided by 1048576 and shown in whole megabytes.
        /// </summary>
        private const Int32 COUNTER_SCALE = 1024 * 1024;
        private const String SCALE = " MB";

        /// <summary>
        /// Converts a value to its String representation.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">Additional data.</param>
        /// <param name="culture">Culture data.</param>
        /// <returns>The converted value.</returns>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture) {
            try {
                // The parameter is the characteristic key, such as "PhysicalMemory"; an unknown
                // key or missing data gives an empty string and no number.
                String characteristic = CharacteristicsNames.ExtractSingleCharacteristic((String) parameter, (SingleCharacteristic[]) value);
                Int64 number;
                Boolean trial = Int64.TryParse(characteristic, out number);
                if(trial) {
                    // Integer division truncates: 8589934592 bytes gives "8192 MB", and anything
                    // under 1048576 bytes shows as "0 MB".
                    return number / COUNTER_SCALE + SCALE;
                }
                return String.Empty;
            } catch(Exception e) {
                // Only non-fatal errors, such as a bad cast of value or parameter, are turned into
                // an empty string; fatal ones still propagate.
                if(ExceptionUtils.IsExceptionFatal(e)) {
                    throw;
                }
                return String.Empty;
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
