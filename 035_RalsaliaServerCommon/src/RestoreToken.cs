using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// A device's restore token as a CVD keeps it: "&lt;token&gt;" or "&lt;token&gt;;&lt;major&gt;.&lt;minor&gt;" (see
    /// StaticUtils.GetSerializedRestoreToken). A token without a version holds for every version.
    /// </summary>
    public class RestoreToken
    {
        private readonly string token;
        private readonly ImageVersion version;

        public RestoreToken(string token, ImageVersion version)
        {
            this.token = token;
            this.version = version;
        }

        /// <summary>
        /// Null or empty text gives a token that matches none.
        /// </summary>
        public static RestoreToken FromString(string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
            {
                return new RestoreToken(null, null);
            }
            int separator = serialized.IndexOf(';');
            return separator < 0
                ? new RestoreToken(serialized, null)
                : new RestoreToken(serialized.Substring(0, separator), ImageVersion.Parse(serialized.Substring(separator + 1)));
        }

        /// <summary>
        /// The same device token, and the same version where both name one.
        /// </summary>
        public bool Matches(RestoreToken other)
        {
            return token != null && other != null && token == other.token &&
                   (version == null || other.version == null || version.Equals(other.version));
        }

        public override string ToString()
        {
            return version == null ? token : token + ";" + version;
        }
    }
}
