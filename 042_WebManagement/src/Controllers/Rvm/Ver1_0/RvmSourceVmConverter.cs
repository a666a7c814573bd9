using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Ralsalia.Management.Common;

namespace Web.Management.Controllers.Rvm.Ver1_0
{
    /// <summary>
    /// A class used by the JSON serialization, to serialize the RVM source VM
    /// with all properties but password and encryption key.
    /// </summary>
    public class RvmSourceVmConverter : JsonConverter
    {
        /// <summary>
        /// This converter class can only convert <see cref="RvmSourceVm"/>
        /// </summary>
        /// <param name="objectType">Indicates which object type can be converted.</param>
        /// <returns>True if the type can be converted, otherwise - False. In our case - all RvmSourceVm types can be converted.</returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(RvmSourceVm);
        }

        /// <summary>
        /// Writes the json value by translating the <see cref="RvmSourceVm"/> to a <see cref="JObject"/>, and removing the Password and the EncryptionKey fields from it.
        /// </summary>
        /// <param name="writer">A pointer from the JSON serializer of the containing object (and not the correct one for us, in which we need to override canRead to false, since we can't read to it).</param>
        /// <param name="value">The actual RVM source VM</param>
        /// <param name="serializer">A pointer from the JSON serializer of the containing object (and not the correct one for us, in which we need to override canRead to false, since we can't read in it).</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // This serializes with a fresh default serializer, not the one passed in. Using the
            // passed serializer would run this converter again if it is registered there, and
            // recurse.
            JToken token = JToken.FromObject(value);

            // The cast requires the value to serialize as a JSON object.
            JObject jobj = (JObject)token;
            // Removal matches the serialized property names exactly and is case-sensitive. A
            // missing property is skipped without error. If a property is renamed in JSON, its new
            // name must be listed here too, or it will be written out.
            jobj.Remove("Password");
            jobj.Remove("EncryptionKey");

            jobj.WriteTo(writer);
        }

        /// <summary>
        /// Indicates to the serializer that this class does not support reading.
        /// </summary>
        public override bool CanRead { get { return false; } }

        /// <summary>
        /// Dummy implementation of abstract method, since this converter class does not support reading.
        /// </summary>
        /// <param name="reader">Dummy</param>
        /// <param name="objectType">Dummy</param>
        /// <param name="existingValue">Dummy</param>
        /// <param name="serializer">Dummy</param>
        /// <returns>Dummy</returns>
        /// <exception cref="NotImplementedException"> Unnecessary because CanRead is false. The type will skip the converter.</exception>
        public override object ReadJson(
            JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }
    }
}
