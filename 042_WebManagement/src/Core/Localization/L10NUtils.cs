/*
 * Reads a property, found by name on a resource type, through reflection and returns its text. A
 * missing property and a null value both give an empty string. The Type itself is passed as the
 * target, which reflection ignores for static properties.
 */
using System;
using System.Reflection;

namespace Web.Management.Core.Localization
{
    public class L10NUtils
    {
        public static string GetString(Type l10NResource, string field)
        {
            var reflectedProperty = l10NResource.GetProperty(field);

            if (reflectedProperty != null)
            {
                var value = reflectedProperty.GetValue(l10NResource, null);

                if (value == null) return string.Empty;
                return value.ToString();
            }

            return string.Empty;
        }
    }
}
