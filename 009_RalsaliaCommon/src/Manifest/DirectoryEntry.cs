namespace Ralsalia.Common.Manifest
{
    public class DirectoryEntry : EntryContainer
    {
        public DirectoryEntry(EntryContainer parent, string name)
            : base(parent, name)
        {
        }

        public override EntryType Type
        {
            get { return EntryType.Directory; }
        }

        public override void Accept(IManifestVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
