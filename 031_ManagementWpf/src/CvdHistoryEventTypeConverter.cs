using System;
using System.Globalization;
using System.Windows.Data;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Management.Wpf {
    /// <summary>
    /// Converts a <see cref="CvdHistoryEventType">CvdHistoryEventType</see> to a
    /// String.
    /// </summary>
    public class CvdHistoryEventTypeConverter : IValueConverter {
        /// <summary>
        /// Converts a value to its String representation.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">Additional data.</param>
        /// <param name="culture">Culture data.</param>
        /// <returns>The converted value.</returns>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture) {
            // Any value that is not a CvdHistoryEventType, including null, skips the switch and
            // falls through to an empty label.
            if(value is CvdHistoryEventType) {
                CvdHistoryEventType type = (CvdHistoryEventType) value;
                // Event types without a case here also yield an empty string, so a new enum member
                // shows as a blank cell until it gets a case.
                switch(type) {
                    case CvdHistoryEventType.AUDIT_EVENT:
                        return ManagementStrings.AuditEvent();
                    case CvdHistoryEventType.EVENT:
                        return ManagementStrings.Event();
                    case CvdHistoryEventType.TRANSACTION_START:
                        return ManagementStrings.TransactionStart();
                    case CvdHistoryEventType.TRANSACTION_END:
                        return ManagementStrings.TransactionEnd();
                    case CvdHistoryEventType.ALARM_START:
                        return ManagementStrings.AlarmOpened();
                    case CvdHistoryEventType.ALARM_END:
                        return ManagementStrings.AlarmClosed();
                }
            }
            return string.Empty;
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
            // Returning null instead of throwing lets a two-way binding pass back without an
            // exception, but nothing is written to the source.
            return null;
        }
    }
}
