using System.Text;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <remarks/>
	[System.Xml.Serialization.XmlRootAttribute]
	public class HtmlMessageWindow
	{	
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute]
		public string Title { get; set; }

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute]
		public HtmlMessageContent Content { get; set; }
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute]
		public string IconPath { get; set; }
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute]
		public string LogoPath { get; set; }

		/// <summary>
		/// Content is written through its own ToString.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Title: {0}, LogoPath: {1}, IconPath: {2} Content: {3}", Title, LogoPath, IconPath,
			                     Content);
		}
	}

	/// <remarks/>
	public class HtmlMessageContent
	{		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute]
		public string[] Paragraph { get; set; }

		/// <summary>
		/// Each paragraph is followed by a bar, e.g. ["a","b"] gives "a|b|". A null Paragraph
		/// gives an empty string.
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			foreach (var s in Paragraph ?? new string[0])
			{
				sb.AppendFormat("{0}|", s);
			}
			return sb.ToString();
		}
	}
}
