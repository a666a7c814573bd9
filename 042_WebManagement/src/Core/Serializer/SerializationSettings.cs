using Newtonsoft.Json;
using Web.Management.Core.Serializer.Rvm.Ver1_0;

namespace Web.Management.Core.Serializer
{
    /// <summary>
    /// The JSON settings of the web API: the converters of this folder and the RVM ones. The
    /// application start puts them on the JSON formatter.
    /// </summary>
    public static class SerializationSettings
    {
        public static readonly JsonSerializerSettings DefaultSettings = new JsonSerializerSettings
        {
            Converters =
            {
                new FilterExpressionConverter(),
                new ContainerInfoConverter(),
                new GatewayServerNodeConverter(),
                new MinDateToNullConverter()
            }
        };
    }
}
