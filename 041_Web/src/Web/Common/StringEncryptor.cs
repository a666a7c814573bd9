using System.Linq;
using System.Text;
using System.Web.Security;

namespace Web.Common
{
    /// <summary>
    /// this class presents encrypt and decrypt method for string
    /// </summary>
    public class StringEncryptor
    {
        /// <summary>
        /// encrypted
        /// </summary>
        /// <param name="plaintextValue">string neet to encrypted</param>
        /// <returns>encryped string</returns>
        public static string Encrypt(string plaintextValue)
        {
            // A null plaintextValue makes GetBytes throw; the empty string is encoded like any
            // other value.
            byte[] authtextToArry = Encoding.UTF8.GetBytes(plaintextValue);

            // All means the payload is both encrypted and validated, so Decrypt must use the same
            // protection.
            return MachineKey.Encode(authtextToArry, MachineKeyProtection.All);
        }

        /// <summary>
        /// decrypted
        /// </summary>
        /// <param name="encryptedValue">string to decrypt</param>
        /// <returns>decrypted string</returns>
        public static string Decrypt(string encryptedValue)
        {
            try
            {
                // Any failure, including tampering or a different machine key, is swallowed and
                // reported as null.
                byte[] authTextToArry = MachineKey.Decode(encryptedValue, MachineKeyProtection.All);

                return Encoding.UTF8.GetString(authTextToArry);
            }
            catch
            {
                return null;
            }
        }
    }
}
