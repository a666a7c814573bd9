/*
 * A write-only Json.NET converter that writes DateTime.MinValue as JSON null and any other
 * DateTime as a normal value. CanConvert matches only the non-nullable DateTime type.
 */
using System;
using Newtonsoft.Json;

namespace Web.Management.Core.Serializer
{
    public class MinDateToNullConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof (DateTime));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            DateTime d = (DateTime) value;
            if (d == DateTime.MinValue)
            {
                writer.WriteNull();
            }
            else
            {
                writer.WriteValue(d);
            }
        }

        /// <summary>
        /// With CanRead false, reading never uses this converter, so the throwing ReadJson is never
        /// called.
        /// </summary>
        public override bool CanRead
        {
            get { return false; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
