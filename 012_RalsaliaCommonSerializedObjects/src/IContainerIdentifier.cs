/*
 * Abstract serializable base holding three machine identifiers as unqualified XML elements. Each
 * getter and setter routes its string through BasicStringUtils.NullifyTrimmedEmptyString, so
 * values pass that helper both when stored and when returned.
 */
using System;
using System.Xml.Serialization;
using Ralsalia.Common;

namespace Ralsalia.Common.SerializedObjects {
	[Serializable()]
	public abstract class IContainerIdentifier {
		private string guid;
		private string bios;
		private string agn;

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public virtual string MachineGUID {
			get {
				return BasicStringUtils.NullifyTrimmedEmptyString(guid);
			}
			set {
				// Normalizing on write means the field, and so the serialized output, holds the
				// helper's result rather than the raw value.
				guid = BasicStringUtils.NullifyTrimmedEmptyString(value);
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public virtual string MachineBIOS {
			get {
				return BasicStringUtils.NullifyTrimmedEmptyString(bios);
			}
			set {
				bios = BasicStringUtils.NullifyTrimmedEmptyString(value);
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public virtual string MachineUniqueId {
			get {
				return BasicStringUtils.NullifyTrimmedEmptyString(agn);
			}
			set {
				agn = BasicStringUtils.NullifyTrimmedEmptyString(value);
			}
		}
	}
}
