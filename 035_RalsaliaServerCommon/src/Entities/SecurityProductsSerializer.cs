using System.IO;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// The security products a device reported, as the XML text a CVD or layer row keeps. Null
    /// products give null text, and null or empty text gives no products.
    /// </summary>
    public class SecurityProductsSerializer
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(SecurityProducts));

        public string Serialize(SecurityProducts products)
        {
            if (products == null)
            {
                return null;
            }
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, products);
                return writer.ToString();
            }
        }

        public SecurityProducts Deserialize(string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
            {
                return new SecurityProducts();
            }
            using (var reader = new StringReader(serialized))
            {
                return (SecurityProducts)serializer.Deserialize(reader);
            }
        }
    }
}
