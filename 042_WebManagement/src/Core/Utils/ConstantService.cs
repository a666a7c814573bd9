/*
 * Reads a public field named by key from the Constants type through reflection. It returns the
 * field either typed as T or as text: primitives use ToString and anything else is written as
 * UTF-8 JSON.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using Ralsalia.Common;

namespace Web.Management.Core.Utils
{
    public class ConstantService
    {
        public static T GetConstant<T>(string key)
        {
            var t = typeof(Constants);

            var propertyInfo = t.GetField(key);

            // A key with no matching field returns default(T), e.g. 0 for int or null for a class,
            // and no exception is thrown.
            T result = default(T);

            if (propertyInfo != null)
            {
                try {
                    result = (T)propertyInfo.GetValue(null);
                } catch(Exception) {
                    // A failed cast to T, or reading a non-static field with a null target, is
                    // reported here as an ArgumentException.
                    throw new ArgumentException("Constant " + key + " with type " + typeof(T) + " is not found");
                }
            }

            return result;
        }

        public static string GetConstantString<T>(string key)
        {
            var constant = GetConstant<T>(key);
            string result = null;
            
            if(constant != null)
            {
                // string is not a primitive type in .NET, so a string constant is JSON-serialized
                // and comes back with surrounding quotes.
                if (typeof(T).IsPrimitive)
                {
                    result = constant.ToString();
                }
                else
                {
                    var dcjs = new DataContractJsonSerializer(typeof(T));
                    var ms = new MemoryStream();
                    dcjs.WriteObject(ms, constant);
                    result = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            return result;
        }
    }
}
