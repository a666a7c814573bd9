namespace Ralsalia.Server.Tools.ManifestConversion
{
	/// <summary>
	/// The XML output the manifest's XML writer writes through (XmlManifestWriter.RealXmlWriter).
	/// </summary>
	public interface IXmlWriter
	{
		void WriteStartDocument();

		void WriteStartElement(string tag);

		void WriteAttributeString(string attribute, string value);

		void WriteEndElement();

		void WriteEndDocument();

		void Flush();
	}
}
