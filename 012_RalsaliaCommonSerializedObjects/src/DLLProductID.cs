/*
 * Pairs a DLL path with a product id as XML attributes and treats two pairs as the same when both
 * strings match ignoring case. Equals compares with ordinal case-insensitive rules, and
 * GetHashCode lower-cases with the invariant culture before hashing, so "C:\A.dll" and "c:\a.dll"
 * with the same product id compare equal and hash alike.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [global::System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class DllProductId
    {
        /// <remarks/>
        public override string ToString()
        {
            return 
                string.Format("Path:{0},Pid:{1}",
                    DllPath,
                    ProductId);
        }

        /// <summary>
        /// Maps null to 0, so a missing path or product id can still be hashed.
        /// </summary>
        private static int SafeGetHashCode(object o)
        {
            return o == null ? 0 : o.GetHashCode();
        }

        /// <remarks/>
        public override int GetHashCode()
        {
            // XOR does not depend on order, so an instance whose path and id are swapped hashes
            // the same; Equals still tells the two apart.
            return
                SafeGetHashCode(DllPath == null ? null : DllPath.ToLowerInvariant()) ^
                SafeGetHashCode(ProductId == null ? null : ProductId.ToLowerInvariant());
        }

        /// <remarks/>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (DllProductId)) return false;
            // The type check above ensures the cast succeeds, so the private overload receives
            // null from here only if the instance is null.
            return Equals(obj as DllProductId);
        }

        private bool Equals(DllProductId other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // string.Equals with OrdinalIgnoreCase treats two nulls as equal and a null against
            // any value as unequal.
            return
                string.Equals(DllPath, other.DllPath, StringComparison.OrdinalIgnoreCase) && 
                string.Equals(ProductId, other.ProductId, StringComparison.OrdinalIgnoreCase);
        }

        private string dllPathField;
        
        private string productIdField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string DllPath
        {
            get
            {
                return this.dllPathField;
            }
            set
            {
                this.dllPathField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ProductId
        {
            get
            {
                return this.productIdField;
            }
            set
            {
                this.productIdField = value;
            }
        }
    }
}
