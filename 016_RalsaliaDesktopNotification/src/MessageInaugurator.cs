namespace Ralsalia.Desktop.Notification
{
    using System.Security.Permissions;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Desktop.Notification;

    /// <summary>
    /// Class for creating HTML pages displaying a message to the user (status notification)
    /// 
    /// The xslt file must be "outside of the assembly" dynamic so we can keep updating
    /// the UI but we need to do some translation of the resource string B-)
    /// </summary>
    public class MessageInaugurator
    {
        /// <summary>
        /// Creates html file - inaugurates a new "window" (message page, for example tray bar is covered by a message)
        /// </summary>
        /// <param name="outPath">Full path to file to create</param>
        public static void GenerateHtml(string outPath, HtmlMessageWindow window)
        {
            // The window object is serialized to XML first because the stylesheet transforms XML,
            // not the object.
            var serializedWindow = Desktop.T.Self.XmlSerializeObjectToString(window);
            // The stylesheet comes from the neutral-locale resources, so it does not vary with the
            // UI culture.
            var xslt = NeutralLocaleResources.StreamingMessage_xslt;

            // Both readers are disposed once the transform has written outPath; the output file is
            // created or overwritten there.
            using (var windowReader = Desktop.T.Self.CreateXmlReaderFromString(serializedWindow))
            using (var sheetReader = Desktop.T.Self.CreateXmlReaderFromString(xslt))
            {
                Desktop.T.Self.XsltTransformXml(sheetReader, windowReader, outPath);
            }
        }
    }
}
