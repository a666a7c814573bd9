using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.DisplayEnum;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Ralsalia text utils class.
    /// </summary>
    public static class TextUtils
    {
        /// <summary>
        /// Formats a filter description into a string.
        /// </summary>
        /// <param name="description">The filter description.</param>
        /// <returns>The resources string correponding to the description.</returns>
        public static string Format(FilterDescription description)
        {
            // Field is cast straight to ElementProperties, so it must hold a value of that enum.
            // For example, a field, the operator "equals" and the value 5 give "<field text>
            // equals 5".
            return CompositeElementPropertiesStringEnum.ToString((ElementProperties) description.Field) + " " + description.Operator.DisplayStringValue + " " +
                   description.Value;
        }

        /// <summary>
        /// Formats a filter expression into a string.
        /// </summary>
        /// <param name="e">The filter expression.</param>
        /// <returns>The resources string correponding to the filter.</returns>
        public static string Format(FilterExpression e)
        {
            // Sub-expressions come first, each in parentheses, followed by plain descriptions. All
            // are joined by the expression name with a space on each side, for example "(a or b)
            // and c > 1".
            var result = new StringBuilder();
            string expr = " " + e.ExpressionName + " ";
            foreach (FilterExpression filterExpression in e.FilterExpressions)
            {
                // The separator is placed only between items. An expression with no children gives
                // an empty string, and a nested empty expression gives "()".
                if (result.Length != 0)
                {
                    result.Append(expr);
                }
                result.Append("(");
                result.Append(Format(filterExpression));
                result.Append(")");
            }

            foreach (FilterDescription description in e.FilterDescriptions)
            {
                if (result.Length != 0)
                {
                    result.Append(expr);
                }
                result.Append(Format(description));
            }

            return result.ToString();
        }
    }
}
