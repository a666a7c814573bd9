/*
 * Collects small conversion and validation helpers used by the management API code. It converts
 * SecureString to and from string, and formats image and policy identifiers as "id-major.minor".
 * It checks image, volume and plain ids before use. It maps API image versions and machine
 * identity data into the serialized types. Each validator throws ArgumentException tagged with the
 * caller's parameter name.
 */
using System;
using System.Security;
using Web.Management.MirageApi.Types;
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.MirageApi.Core
{
    public class CommonUtil
    {
        /// <summary>
        /// Copies the secret into an unmanaged BSTR, reads it back as a managed string, and then
        /// releases the buffer.
        /// </summary>
        public static string ConvertSecureStringToString(SecureString secureString)
        {
            IntPtr unmanagedString = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(secureString);
            try
            {
                return System.Runtime.InteropServices.Marshal.PtrToStringBSTR(unmanagedString);
            }
            finally
            {
                // This runs in finally, so the unmanaged copy is zeroed and freed even if the
                // string read throws.
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(unmanagedString);
            }
        }

        /// <summary>
        /// Appends characters one at a time; the returned SecureString is left writable and not
        /// made read-only.
        /// </summary>
        public static SecureString ConvertStringToSecureString(string str)
        {
            SecureString ss = new SecureString();
            foreach (char c in str)
            {
                ss.AppendChar(c);
            }
            return ss;
        }

        /// <summary>
        /// An image with id 42 and version 3.1 formats as "42-3.1"; the overloads below use the
        /// same layout.
        /// </summary>
        public static string ImageIdStr(ImageId id)
        {
            return String.Format("{0}-{1}.{2}", id.Id.IdValue, id.Version.Major, id.Version.Minor);
        }

        public static string ImageIdStr(ImageIdentifier id)
        {
            return String.Format("{0}-{1}.{2}", id.ID, id.Version.Major, id.Version.Minor);
        }

        public static string ImageIdStr(PolicyIdentifier id)
        {
            return String.Format("{0}-{1}.{2}", id.ID, id.Version.Major, id.Version.Minor);
        }

        public static void ValidateImageId(ImageId imageId, string parameterName)
        {
            if (imageId == null || imageId.Id == null || imageId.Version == null)
            {
                throw new ArgumentException(Strings.IdAndVersion, parameterName);
            }
            // Accepts 0 through int.MaxValue inclusive, so a zero id passes here but is rejected
            // by the batch result initialisers.
            if (imageId.Id.IdValue < 0 || imageId.Id.IdValue > int.MaxValue)
            {
                throw new ArgumentException(string.Format(Strings.InvalidIdValue, imageId.Id.IdValue), parameterName);
            }
        }

        public static void ValidateVolumeId(Id volumeId, string parameterName = "volumeId")
        {
            if (volumeId == null)
            {
                throw new ArgumentException(Strings.NeedVolumeId, parameterName);
            }
            if (volumeId.IdValue < 0 || volumeId.IdValue > int.MaxValue)
            {
                // The whole Id object is passed to the format string, so the message shows its
                // string form rather than IdValue.
                throw new ArgumentException(string.Format(Strings.VolumeIdInvalid, volumeId), parameterName);
            }
        }

        public static void ValidateId(Id id, string parameterName)
        {
            if (id == null)
            {
                throw new ArgumentException(Strings.IdMustBeSpecified, parameterName);
            }
        }

        public static Ralsalia.Common.SerializedObjects.ImageVersion ToImageVersion(Web.Management.MirageApi.Types.ImageVersion version)
        {
            return new Ralsalia.Common.SerializedObjects.ImageVersion()
            {
                Major = version.Major,
                Minor = version.Minor
            };
        }

        /// <summary>
        /// Domain members must supply a domain name, user and password. Workgroup machines need
        /// only the workgroup name. After these checks, TypesConverter builds the DomainInfo.
        /// </summary>
        public static Ralsalia.Common.SerializedObjects.DomainInfo GetDomainInfo(MachineIdentityInfo identityInfo, string parameterName = "identity")
        {
            if (identityInfo == null)
            {
                throw new ArgumentException(Strings.MachineIdentyNeeded, parameterName);
            }

            if (identityInfo.DomainMember)
            {
                if (string.IsNullOrEmpty(identityInfo.DomainOrWorkgroupName) ||
                    string.IsNullOrEmpty(identityInfo.User) ||
                    string.IsNullOrEmpty(identityInfo.Password))
                {
                    throw new ArgumentException(Strings.CredentialNeeded, parameterName);
                }
            }
            else if (string.IsNullOrEmpty(identityInfo.DomainOrWorkgroupName))
            {
                throw new ArgumentException(Strings.DomainOrWorkGroup, parameterName);
            }

            return TypesConverter.ParseMigrationDomain(identityInfo);
        }
    }
}
