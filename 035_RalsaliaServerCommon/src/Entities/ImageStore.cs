namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// A stored binary (such as an image or a policy) kept once per type.
    /// </summary>
    public class ImageStore
    {
        private int id;
        private short type;
        private byte[] image;

        public virtual int Id
        {
            get { return id; }
            set { id = value; }
        }

        public virtual short Type
        {
            get { return type; }
            set { type = value; }
        }

        public virtual byte[] Image
        {
            get { return image; }
            set { image = value; }
        }
    }
}
