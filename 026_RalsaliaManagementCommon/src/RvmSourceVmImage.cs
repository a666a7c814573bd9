/*
 * Holds an image payload as serializable data-contract strings, with value equality over its
 * content. BinaryEncoding, ImageType and ImageData decide both Equals and GetHashCode. ID is left
 * out of both, so two records with different ids but the same content compare equal and hash
 * alike.
 */
using System.Runtime.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using System;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class RvmSourceVmImage : RvmObject
    {
        #region Members and Properties

        private long id;
        [DataMember]
        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        private string binaryEncoding;
        [DataMember]
        public virtual string BinaryEncoding
        {
            get { return binaryEncoding; }
            set { binaryEncoding = value; }
        }


        private string imageData;
        [DataMember]
        public virtual string ImageData
        {
            get { return imageData; }
            set { imageData = value; }
        }

        private string imageType;
        [DataMember]
        public virtual string ImageType
        {
            get { return imageType; }
            set { imageType = value; }
        }

        #endregion

        public override String ToString()
        {
            // The whole ImageData string goes into the result, so the text grows with the size of
            // the payload.
            return String.Format("[id={0}, binaryEncoding={1}, imageData={2}, imageType={3}]",
                                 id, binaryEncoding, imageData, imageType);
        }

        public virtual bool Equals(RvmSourceVmImage other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return other.binaryEncoding == binaryEncoding && other.imageType == imageType && other.imageData == imageData;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The type must match exactly, so an object of a derived type is equal here only when
            // it is the same reference.
            if (obj.GetType() != typeof (RvmSourceVmImage)) return false;
            return Equals((RvmSourceVmImage) obj);
        }

        public override int GetHashCode()
        {
            // Starts from the encoding's hash, or 0 when it is null, then folds in type and data
            // by multiplying by 397 and XOR-ing each time; with all three fields null the result
            // is 0.
            int resultHashCode = binaryEncoding != null ? binaryEncoding.GetHashCode() : 0;
            resultHashCode = resultHashCode*397 ^ (imageType != null ? imageType.GetHashCode() : 0);
            resultHashCode = resultHashCode*397 ^ (imageData != null ? imageData.GetHashCode() : 0);
            return resultHashCode;
        }

        public RvmSourceVmImage()
        { }
    }
}
