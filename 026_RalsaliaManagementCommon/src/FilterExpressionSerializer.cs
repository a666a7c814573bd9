using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// The text form in which filter expressions are stored (collection and profile filters): the
    /// expression's data contract as XML. Null and empty text stand for no filter.
    /// </summary>
    public static class FilterExpressionSerializer
    {
        private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(FilterExpression));

        public static string Serialize(FilterExpression expression)
        {
            if (expression == null)
            {
                return null;
            }
            var text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                serializer.WriteObject(writer, expression);
            }
            return text.ToString();
        }

        public static FilterExpression Deserialize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            using (XmlReader reader = XmlReader.Create(new StringReader(text)))
            {
                return (FilterExpression) serializer.ReadObject(reader);
            }
        }
    }
}
