/*
 * Pairs a Cvd identifier with its migration download status for XML serialization; both are
 * written as child elements of a root with no namespace, and the debugger steps over its
 * accessors.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using System.Xml.Serialization;
using System.Diagnostics;
using System.ComponentModel;

namespace Ralsalia.Management.Common
{
	[Serializable()]
	[XmlType(AnonymousType=true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	[DebuggerStepThrough()]
	[DesignerCategory("code")]
	public class CvdMigrationDownloadStatusInfo
	{
		[XmlElement()]
		public PvdId CvdId { get; set; }

		[XmlElement()]
		public MigrationDownloadOnlyStatusTypes DownloadStatus { get; set; }

	}
}
