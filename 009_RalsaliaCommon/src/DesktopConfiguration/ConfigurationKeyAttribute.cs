/*
 * Marks a field, at most once, with a configuration key's type, description and category; the
 * constructor sets all three, the properties keep them writable, and code can read them back
 * through reflection.
 */
using System;

namespace Ralsalia.Common.DesktopConfiguration
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ConfigurationKeyAttribute : Attribute
    {
        public ConfigurationKeyType KeyType { get; set; }
        public string Description { get; set; }
        public ConfigurationKeyCategory Category { get; set; }

        public ConfigurationKeyAttribute(ConfigurationKeyType keyType, string description, 
            ConfigurationKeyCategory category)
        {
            KeyType = keyType;
            Description = description;
            Category = category;
        }
    }
}
