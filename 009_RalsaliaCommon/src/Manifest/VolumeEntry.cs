namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// A volume of a manifest, named by its drive letter ("C"); paths below it read "C:\...".
    /// </summary>
    public class VolumeEntry : EntryContainer
    {
        public VolumeEntry(EntryContainer parent, string name)
            : base(parent, name)
        {
        }

        public override EntryType Type
        {
            get { return EntryType.Volume; }
        }

        public override void Accept(IManifestVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
