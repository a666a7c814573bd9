using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Data;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf {
    /// <summary>
    /// Converts a <see cref="SingleCharacteristic">SingleCharacteristic</see> to a
    /// String value.
    /// </summary>
    public class CharacteristicConverter : IValueConverter {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CharacteristicConverter));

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
                // The parameter names the characteristic; all matching instances are listed, one
                // per line, with no trailing newline.
                IList<String> names = CharacteristicsNames.ExtractMultipleCharacteristic((String) parameter, (SingleCharacteristic[]) value);
                StringBuilder result = new StringBuilder();
                // No matches, an unknown key or null data give an empty string.
                if(names.Count == 0) {
                    return String.Empty;
                }
                Boolean first = true;
                foreach(String name in names) {
                    if(first) {
                        result.Append(name);
                        first = false;
                    } else {
                        result.Append(Environment.NewLine);
                        result.Append(name);
                    }
                }
                return result.ToString();
            } catch(Exception e) {
                logger.DebugFormat("Error Parsing Characteristics,", new Object[]{e});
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
