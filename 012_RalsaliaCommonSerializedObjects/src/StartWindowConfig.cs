/*
 * Maps a configuration root whose appSettings list holds add entries, each read as a key and value
 * attribute pair.
 */
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	[XmlRoot("configuration")]
	public class AppSettings
	{
		[XmlArray("appSettings"), XmlArrayItem("add")]
		public InputConfigParams[] InputConfigParams { get; set; }
	}

	public class InputConfigParams
	{
		[XmlAttribute("key")] 
		public string Key { get; set; }

		[XmlAttribute("value")]
		public string Value { get; set; }
	}
}
