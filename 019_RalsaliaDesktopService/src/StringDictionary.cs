using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// A string map written as one string: "key,value" pairs separated by ';', e.g.
    /// "vmwvaudioin.inf,*VMWVAUDIOIN;c:,{id}". A key ends at the first ',' of its pair.
    /// </summary>
    public static class StringDictionary
    {
        private const char PairSeparator = ';';
        private const char KeyValueSeparator = ',';

        public static string Serialize(Dictionary<string, string> dictionary)
        {
            return String.Join(PairSeparator.ToString(),
                dictionary.Select(pair => pair.Key + KeyValueSeparator + pair.Value));
        }

        /// <summary>
        /// A pair without ',' throws FormatException.
        /// </summary>
        public static Dictionary<string, string> Deserialize(string serialized)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in serialized.Split(new[] { PairSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf(KeyValueSeparator);
                if (separator < 0)
                {
                    throw new FormatException(String.Format("No '{0}' in the pair \"{1}\"", KeyValueSeparator, pair));
                }
                result[pair.Substring(0, separator)] = pair.Substring(separator + 1);
            }
            return result;
        }
    }
}
