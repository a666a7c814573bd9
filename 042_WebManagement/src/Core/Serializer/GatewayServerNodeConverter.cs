/*
 * Serializes GatewayServerNode as usual and then appends a TokenTimeInHours property computed from
 * TokenTime. CanRead is false, so this converter is never used for deserialization.
 */
using System;
using Ralsalia.Common.SerializedObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Web.Management.Core.Serializer {
    public class GatewayServerNodeConverter : JsonConverter {
        public override bool CanConvert(Type objectType) {
            return objectType == typeof(GatewayServerNode);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            JToken t = JToken.FromObject(value);
            JObject o = (JObject)t;

            GatewayServerNode desktop = (GatewayServerNode)value;
            // TokenTime is taken as seconds and divided by 3600 for the display value: 7200 gives
            // 2.
            o.Add(new JProperty("TokenTimeInHours", desktop.TokenTime / 3600));
            o.WriteTo(writer);
        }

        public override bool CanRead {
            get { return false; }
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }
    }
}
