using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// The SMTP settings the server sends its notification mail with. Sender and Password are
	/// the credentials, used only when Smtps is set.
	/// </summary>
	[DataContract]
	[Serializable]
	[XmlType(AnonymousType = true)]
	public class EmailSettingInfo
	{
		public EmailSettingInfo() { }

		/// <summary>
		/// Copy constructor; info must not be null.
		/// </summary>
		public EmailSettingInfo(EmailSettingInfo info)
		{
			EmailSettingEnabled = info.EmailSettingEnabled;
			SmtpHost = info.SmtpHost;
			SmtpPort = info.SmtpPort;
			Smtps = info.Smtps;
			From = info.From;
			Sender = info.Sender;
			Password = info.Password;
		}

		[XmlAttribute]
		[DataMember]
		public bool EmailSettingEnabled { get; set; }

		[XmlAttribute]
		[DataMember]
		public string SmtpHost { get; set; }

		[XmlAttribute]
		[DataMember]
		public int SmtpPort { get; set; }

		[XmlAttribute]
		[DataMember]
		public bool Smtps { get; set; }

		[XmlAttribute]
		[DataMember]
		public string From { get; set; }

		[XmlAttribute]
		[DataMember]
		public string Sender { get; set; }

		[XmlAttribute]
		[DataMember]
		public string Password { get; set; }
	}
}
