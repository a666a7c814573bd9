/*
 * ValuePath names one registry value by its key path and value name. HiveDeleteList gathers key
 * paths and value paths, and Add appends the entries of another list.
 */
namespace Ralsalia.Desktop.Service
{
    using System.Collections.Generic;
    using Ralsalia.Common;
    using Ralsalia.Desktop.Common;

    public struct ValuePath
    {
        private string keyPath;
        private string valueName;

        public ValuePath(string keyPath, string valueName)
        {
            this.keyPath = keyPath;
            this.valueName = valueName;
        }

        public string KeyPath
        {
            get
            {
                return this.keyPath;
            }
        }

        public string ValueName
        {
            get
            {
                return this.valueName;
            }
        }
    }

    public class HiveDeleteList
    {
        public void Add(HiveDeleteList other)
        {
            // Entries are appended without removing duplicates, and the other list is left
            // unchanged.
            this.keys.AddRange(other.keys);
            this.values.AddRange(other.values);
        }

        public List<string> keys = new List<string>();
        public List<ValuePath> values = new List<ValuePath>();
    }
}
