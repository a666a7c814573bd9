using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf {
    /// <summary>
    /// Converts a <see cref="SingleCharacteristic">SingleCharacteristic</see> to a
    /// TimeZone Name-GMT-Offset String.
    /// </summary>
    public class CharacteristicTimeZoneConverter : IValueConverter {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CharacteristicTimeZoneConverter));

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
                // MachineTimeZone holds the offset from GMT in minutes, as text.
                String minutes = CharacteristicsNames.ExtractSingleCharacteristic("MachineTimeZone", (SingleCharacteristic[])value);
                String standard = CharacteristicsNames.ExtractSingleCharacteristic("TimeZoneNameStandard", (SingleCharacteristic[])value);
                String savings = CharacteristicsNames.ExtractSingleCharacteristic("TimeZoneNameDaylightSavings", (SingleCharacteristic[])value);
                StringBuilder builder = new StringBuilder();
                builder.Append(standard);
                // The daylight name is used only when the standard name is empty.
                if (builder.Length == 0)
                {
                    builder.Append(savings);
                }
                Int32 min = 0;
                // An unparsable or empty offset is swallowed and left at zero, so the result then
                // reads as GMT+00:00.
                try
                {
                    min = Int32.Parse(minutes);
                }
                catch (Exception) {}
                    // ", GMT" is added only when a zone name exists; without a name the output is
                    // the bare offset, such as "+02:00".
                    if (builder.Length > 0) {
                        builder.Append(", GMT");
                }

                // A fixed date is used so only the offset matters; the "zzz" format prints it as
                // +hh:mm, so 120 minutes gives "+02:00". DateTimeOffset throws for offsets beyond
                // fourteen hours, which lands in the outer catch.
                DateTimeOffset betweenSummerAndWinter = new DateTimeOffset(new DateTime(0002, 1, 1), TimeSpan.FromMinutes(min));
                builder.Append(String.Format("{0:zzz}", betweenSummerAndWinter));
                return builder.ToString();
            } catch(Exception e) {
                logger.Debug("Error Parsing Characteristics,", e);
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
