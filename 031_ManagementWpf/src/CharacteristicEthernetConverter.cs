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
    /// Ethernet Characteristic String.
    /// </summary>
    public class CharacteristicEthernetConverter : IValueConverter {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CharacteristicEthernetConverter));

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
                IList<String> models = CharacteristicsNames.ExtractMultipleCharacteristic("Model", (SingleCharacteristic[]) value);
                IList<String> macs = CharacteristicsNames.ExtractMultipleCharacteristic("MAC", (SingleCharacteristic[]) value);
                StringBuilder result = new StringBuilder();
                // Models and MACs are paired by index, so both lists must come back in the same
                // adapter order. If there are fewer MACs than models, the indexer throws and the
                // whole result becomes empty.
                for (Int32 i = 0; i < models.Count; i++) {
                    result.Append(models[i]);
                    // Adapters without an address still get a line, marked "MAC N/A".
                    if(String.IsNullOrEmpty(macs[i])) {
                	    result.Append(", MAC N/A");
                    } else {
                        result.Append(", MAC ").Append(macs[i]);
                    }
                    // Every line, including the last, ends with a newline.
                    result.Append(Environment.NewLine);
                }
                return result.ToString();
            } catch(Exception e) {
                logger.DebugFormat("Error Parsing Characteristics,", new Object[]{e});
                return string.Empty;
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
