/*
 * Supplies the JSON converters for the Rvm version 1.0 types and converts restriction settings to
 * and from a string. Both directions go through RvmRestrictionDictionaryV1.
 */
using Newtonsoft.Json;

using Web.Management.Controllers.Rvm.Ver1_0;
using Web.Common.RVM;
using Ralsalia.Management.Common;

namespace Web.Management.Core.Serializer.Rvm.Ver1_0
{
    public class RvmConverters
    {
        public static JsonConverter[] GetConverters()
        {
            // Each call creates new converter instances rather than sharing one array.
            JsonConverter[] converters = new JsonConverter[]
                { 
                    new RvmInstanceConverter(),
                    new RvmSourceVmConverter()
                };
            return converters;
        }

        public static string GetPolicyDictionary(RvmRestrictionSettings restriction)
        {
            RvmRestrictionDictionaryV1 dict = new RvmRestrictionDictionaryV1(restriction);
            return dict.ToString();
        }

        public static RvmRestriction GetPolicyDictionaryFromString(string value)
        {
            // Parsing goes through the same dictionary type that GetPolicyDictionary uses to
            // produce the string.
            RvmRestrictionDictionaryV1 dict = new RvmRestrictionDictionaryV1(value);
            return dict.GetRestriction();
        }
    }
}
