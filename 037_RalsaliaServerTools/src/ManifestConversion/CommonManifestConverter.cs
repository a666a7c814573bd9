/*
 * Serializes a manifest to indented XML. A root "manifest" element carries the totals and unique
 * identifier as attributes, and each volume is then walked with a visitor. The visitor writes one
 * element per volume, directory and file. Their shared attributes come from WriteCommonData, and
 * ProcessChidren decides whether child entries are visited. The recursive subclass writes the
 * whole tree, while the non-recursive one writes each node's element without its children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.ManifestConversion
{
	#region Writing

	/// <summary>
	/// <see cref="IManifestWriter"/> implementation that writes the manifest in XML format.
	/// </summary>
	public sealed class XmlManifestWriter : IManifestWriter
	{
		/// <summary>
		/// Thin adapter that passes each IXmlWriter call to an XmlTextWriter over the given stream.
		/// </summary>
		public class RealXmlWriter : IXmlWriter
		{
			public RealXmlWriter(Stream stream)
			{
				// The writer is never disposed, so the caller's stream stays open and this class
				// relies on Flush to push out the buffered text.
				this.writer = new XmlTextWriter(new StreamWriter(stream));
				this.writer.Formatting = Formatting.Indented;
			}

			public void WriteStartDocument()
			{
				this.writer.WriteStartDocument();
			}

			public void WriteStartElement(string tag)
			{
				this.writer.WriteStartElement(tag);
			}

			public void WriteAttributeString(string attribute, string value)
			{
				this.writer.WriteAttributeString(attribute, value);
			}

			public void WriteEndElement()
			{
				this.writer.WriteEndElement();
			}

			public void WriteEndDocument()
			{
				this.writer.WriteEndDocument();
			}

			public void Flush()
			{
				this.writer.Flush();
			}

			private readonly XmlTextWriter writer;
		}

		#region IManifestWriter Members

		/// <summary>
		/// <see cref="IManifestWriter.Write"/>
		/// </summary>
		public void Write(IManifest manifest, Stream outStream)
		{
			IXmlWriter writer = new RealXmlWriter(outStream);
			writer.WriteStartDocument();
			writer.WriteStartElement("manifest");
			writer.WriteAttributeString("xmlns", "http://www.ralsalia.com/manifest");
			writer.WriteAttributeString("version", "1.0.0");
			writer.WriteAttributeString("totalFileCount", manifest.TotalFileCount.ToString());
			writer.WriteAttributeString("totalDataCount", manifest.TotalDataCount.ToString());
			writer.WriteAttributeString("totalFileSize", manifest.TotalFileSize.ToString());
			writer.WriteAttributeString("totalEncryptedFileSize", manifest.TotalEncryptedFileSize.ToString());
			writer.WriteAttributeString("uniqueIdentifier", manifest.UniqueIdentifier.ToNormalizedString());

			// The visitor writes into the still-open root element, so each volume becomes a child
			// of "manifest".
			XmlSerializingVisitor visitor = new RecursiveSerializingVisitor(writer);
			foreach (ManifestNode volume in manifest.Volumes)
			{
				volume.Accept(visitor);
			}

			writer.WriteEndElement();
			writer.WriteEndDocument();
			// Required because the StreamWriter buffers and is not closed here.
			writer.Flush();
		}

		#endregion
	}

	abstract class XmlSerializingVisitor : IManifestVisitor
	{
		private readonly IXmlWriter writer;

		protected XmlSerializingVisitor(IXmlWriter xmlWriter)
		{
			this.writer = xmlWriter;
		}

		#region IManifestVisitor Members

		/// <summary>
		/// A visitor starts at volumes, so being handed a whole manifest is rejected.
		/// </summary>
		public void Visit(Manifest manifest)
		{
			throw new NotSupportedException();
		}

		public void Visit(VolumeEntry volume)
		{
			this.writer.WriteStartElement("volume");
			this.writer.WriteAttributeString("driveLetter", volume.Name);
			// Attributes must be written before any child element opens, so the common data comes
			// before ProcessChidren.
			WriteCommonData(volume);
			this.ProcessChidren(volume.Entries);
			this.writer.WriteEndElement();
		}

		public void Visit(DirectoryEntry dir)
		{
			this.writer.WriteStartElement("dir");
			this.writer.WriteAttributeString("name", dir.Name);
			WriteCommonData(dir);
			this.ProcessChidren(dir.Entries);
			this.writer.WriteEndElement();
		}

		public void Visit(FileEntry file)
		{
			this.writer.WriteStartElement("file");
			this.writer.WriteAttributeString("name", file.Name);
			// Size and signature are file-only attributes, added after the common ones but before
			// the element closes.
			WriteCommonData(file);

			this.writer.WriteAttributeString("size", file.Size.ToString());
			this.writer.WriteAttributeString("sig", file.DataSignature.ToNormalizedString());
			this.writer.WriteEndElement();
		}

		#endregion

		private void WriteCommonData(ManifestNode entry)
		{
			this.writer.WriteAttributeString("op", Format(entry.Operation));
			this.writer.WriteAttributeString("content", Format(entry.Content));
			this.writer.WriteAttributeString("metaDataSig", entry.MetaSignature.ToNormalizedString());
			// FILETIME values are converted to DateTime and written without a time-zone
			// designator.
			this.writer.WriteAttributeString("createTime", XmlConvert.ToString(ManifestUtils.FiletimeToDateTime(entry.CreateTime), XmlDateTimeSerializationMode.Unspecified));
			this.writer.WriteAttributeString("modifyTime", XmlConvert.ToString(ManifestUtils.FiletimeToDateTime(entry.ModifyTime), XmlDateTimeSerializationMode.Unspecified));
			this.writer.WriteAttributeString("shortName", entry.ShortName);
			this.writer.WriteAttributeString("attr", Format(entry.Attributes));
			this.writer.WriteAttributeString("priority", entry.Priority.ToString());
			this.writer.WriteAttributeString("source", entry.Source.ToString());

			// EFS users are joined with ";", for example "A;B;C". The builder starts from
			// Users[0], so a present, uncorrupted EfsInfo is expected to list at least one user.
			if (entry.EfsInfo != null && !entry.EfsInfo.IsCorrupted)
			{
				StringBuilder builder = new StringBuilder();
				builder.Append(entry.EfsInfo.Users[0].DisplayInfo);
				for (int i = 1; i < entry.EfsInfo.Users.Count; i++)
				{
					builder.Append(";").Append(entry.EfsInfo.Users[i].DisplayInfo);
				}

				this.writer.WriteAttributeString("efsUsers", builder.ToString());
			}
		}

		/// <summary>
		/// Maps each operation to its XML token; any value not listed here yields null.
		/// </summary>
		private static string Format(ManifestOperation operation)
		{
			switch (operation)
			{
				case ManifestOperation.Add:
					return "add";

				case ManifestOperation.MovedToBi:
					return "addFromBi";

				case ManifestOperation.Update:
					return "update";

				case ManifestOperation.Delete:
					return "delete";

				case ManifestOperation.Nop:
					return "nop";

				case ManifestOperation.Skip:
					return "skip";

				case ManifestOperation.OutOfBi:
					return "outOfBi";

				default:
					return null;
			}
		}

		private static string Format(ManifestContent content)
		{
			switch (content)
			{
				case ManifestContent.Data:
					return "data";

				case ManifestContent.Meta:
					return "meta";

				case ManifestContent.Both:
					return "both";

				case ManifestContent.None:
					return "none";

				case ManifestContent.Offline:
					return "offline";

				default:
					return null;
			}
		}

		private static string Format(System.IO.FileAttributes attributes)
		{
			// Attributes are written as their integer bitmask, for example ReadOnly|Archive
			// becomes "33".
			return ((int)attributes).ToString();
		}

		protected abstract void ProcessChidren(IEnumerable<ManifestNode> children);
	}

	class RecursiveSerializingVisitor : XmlSerializingVisitor
	{
		public RecursiveSerializingVisitor(IXmlWriter xmlWriter)
			: base(xmlWriter)
		{
		}

		/// <summary>
		/// Depth-first: each child's whole subtree is written before its next sibling.
		/// </summary>
		protected override void ProcessChidren(IEnumerable<ManifestNode> children)
		{
			foreach (ManifestNode node in children)
			{
				node.Accept(this);
			}
		}
	}

	class NonRecursiveSerializingVisitor : XmlSerializingVisitor
	{
		public NonRecursiveSerializingVisitor(IXmlWriter xmlWriter)
			: base(xmlWriter)
		{
		}

		/// <summary>
		/// Leaves children out, so each volume or directory element is written with its attributes
		/// only.
		/// </summary>
		protected override void ProcessChidren(IEnumerable<ManifestNode> children)
		{}
	}

	#endregion
}
