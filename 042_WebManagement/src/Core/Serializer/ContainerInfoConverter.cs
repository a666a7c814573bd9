/*
 * Adds display fields to ContainerInfo JSON on write. The object is first turned into a JObject as
 * usual. A DesktopState string and a parsed IPv4 address are then placed at the front, and unset
 * times are written as null. CanRead is false, so this converter is never used for
 * deserialization.
 */
using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Common.Resources;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Web.Management.Core.Serializer {
    public class ContainerInfoConverter : JsonConverter {
        public override bool CanConvert(Type objectType) {
            return objectType == typeof(ContainerInfo);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            JToken t = JToken.FromObject(value);
            JObject o = (JObject)t;

            ContainerInfo desktop = (ContainerInfo)value;
            // A null Status yields an empty state string instead of a lookup; otherwise the state
            // and the VerifyingDownload flag together choose the text.
            string state = (desktop.Status == null) ? String.Empty :
                DesktopStateString.GetDesktopStateString((DesktopState)desktop.Status.State, desktop.Status.VerifyingDownload);

            // AddFirst inserts at the front, so IpAddressV4Parsed, added second, ends up before
            // DesktopState in the output.
            o.AddFirst(new JProperty("DesktopState", state));
            o.AddFirst(new JProperty("IpAddressV4Parsed", NetUtils.DecodeSubnetMaskV4(desktop.IpAddressV4)));
            // DateTime.MinValue marks a time that was never set. Removing the property and adding
            // it again writes null and moves the property to the end of the object.
            if (desktop.LastDownloadTime == DateTime.MinValue) {
                o.Remove("LastDownloadTime");
                o.Add(new JProperty("LastDownloadTime", null));
            }
            if (desktop.ConnectTime == DateTime.MinValue) {
                o.Remove("ConnectTime");
                o.Add(new JProperty("ConnectTime", null));
            }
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
