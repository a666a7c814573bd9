using Ralsalia.Common;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// The stored licence: its image as the administrator entered it, and the kind of key.
    /// </summary>
    public class LicenseStore
    {
        public virtual int Id { get; set; }

        public virtual byte[] Image { get; set; }

        public virtual LicenseKeyType Type { get; set; }
    }
}
