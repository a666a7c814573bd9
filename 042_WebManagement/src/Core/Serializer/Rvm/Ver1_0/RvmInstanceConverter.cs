/*
 * Shapes RvmInstanceInfo JSON for version 1.0 of the RVM API. After default serialization it
 * appends a State taken from the status mode and strips Image from the nested SourceVm object. It
 * also flattens Restriction into RestrictionId, RestrictionName and RestrictionGuid. CanRead is
 * false, so this converter is never used for deserialization.
 */
using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Common.Resources;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Web.Management.Core.Serializer.Rvm.Ver1_0 {
    public class RvmInstanceConverter : JsonConverter {
        public override bool CanConvert(Type objectType) {
            return objectType == typeof(RvmInstanceInfo);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            JToken t = JToken.FromObject(value);
            JObject o = (JObject)t;

            RvmInstanceInfo instance = (RvmInstanceInfo)value;
            // GetInstanceState reads instance.Status.Mode, so instance.Status must be set before
            // writing.
            o.Add(new JProperty("State", GetInstanceState(instance)));
            RemoveImage(o);
            HandleRestrictions(o, instance);
            o.WriteTo(writer);
        }

        private void HandleRestrictions(JObject jObject, RvmInstanceInfo instance) {
            var restriction = instance.Restriction;
            // Without a restriction, nothing is added and the serialized Restriction property is
            // left in place.
            if (restriction == null) {
                return;
            }

            jObject.Add(new JProperty("RestrictionId", restriction.ID));
            jObject.Add(new JProperty("RestrictionName", restriction.Name));
            jObject.Add(new JProperty("RestrictionGuid", restriction.Guid));
            // The nested object is removed only after its three values have been copied out as
            // top-level properties.
            jObject.Remove("Restriction");
        }

        private void RemoveImage(JObject o) {
            JToken entitlementProperty;
            // Does nothing when SourceVm is missing or is not a JSON object, for example when it
            // is null, and does nothing when SourceVm has no Image.
            if (o.TryGetValue("SourceVm", out entitlementProperty)) {
                JObject entitlementProperties = entitlementProperty as JObject;
                JToken p;
                if (entitlementProperties != null && entitlementProperties.TryGetValue("Image", out p)) {
                    entitlementProperties.Remove("Image");
                }
            }
        }

        public RvmInstanceState GetInstanceState(RvmInstanceInfo instance) {
            return instance.Status.Mode;
        }

        public override bool CanRead {
            get { return false; }
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }
    }
}
