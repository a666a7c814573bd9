using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Writes a filter expression as text, in the data contract form in which filters cross the
    /// wire, and reads it back. Stored filters and the console's change checks use this text.
    /// </summary>
    public static class FilterExpressionSerializer
    {
        private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(FilterExpression));

        public static string Serialize(FilterExpression expression)
        {
            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text))
                {
                    serializer.WriteObject(writer, expression);
                }
                return text.ToString();
            }
        }

        public static FilterExpression Deserialize(string text)
        {
            using (var reader = XmlReader.Create(new StringReader(text)))
            {
                return (FilterExpression)serializer.ReadObject(reader);
            }
        }
    }
}
