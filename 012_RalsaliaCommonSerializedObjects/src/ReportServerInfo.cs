/*
 * Holds a report server's URL and default URL, written as XML attributes or as data-contract
 * members, and can be copied from another instance.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	[DataContract]
	[SerializableAttribute]
    [XmlTypeAttribute(AnonymousType = true)]
    public class ReportServerInfo
    {
		private string serverUrl;
		private string defaultUrl;

		public ReportServerInfo() { }

		/// <summary>
		/// Copies both URLs from info; a null info throws NullReferenceException when its
		/// properties are read.
		/// </summary>
		public ReportServerInfo(ReportServerInfo info)
		{
			serverUrl = info.ServerUrl;
			defaultUrl = info.DefaultUrl;
		}

		[XmlAttribute]
		[DataMember]
		public string ServerUrl
		{
			get { return this.serverUrl; }
			set { this.serverUrl = value; }
		}

		[DataMember]
		[XmlAttribute]
		public string DefaultUrl
		{
			get { return this.defaultUrl; }
			set { this.defaultUrl = value; }
		}
    }
}
