/*
 * Serializes a DesktopPolicy to an XML string by writing through an XmlWriter into a
 * StringBuilder. ImportPolicies compares these strings to decide whether policy content changed.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.PolicySettingsExport
{
    public static class DesktopPolicyExtensions
    {
        public static string ToXml(this DesktopPolicy policy)
        {
            var sb = new StringBuilder();
            var serializer = new XmlSerializer(typeof(DesktopPolicy));
            using (var writer = XmlWriter.Create(sb))
            {
                serializer.Serialize(writer, policy);
                writer.Flush();
            }

            return sb.ToString();
        }
    }
}
