/*
 * Encrypts and decrypts the Password of RvmObjectWIthPassword objects in place, and can hash a
 * string one way. Encryption picks a random GUID and derives a 32-byte AES key from it with
 * Rfc2898DeriveBytes. It encrypts the password in CBC mode with the fixed IV and stores the
 * ciphertext as Base64 in Password. It RSA-encrypts the GUID into PasswordSalt, using the key pair
 * held in the container named by ContainerName. Decryption reverses these steps, so both sides
 * need the same container key and the same IV. Encrypt and Decrypt each run their work on a new
 * thread and block until it ends.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Ralsalia.Common.Logger;
using System.Threading;

namespace Ralsalia.Management.Common
{
    public class CryptoUtils
    {
        /// <summary>
        /// Every RSA provider here opens this named container, so the key pair persists between
        /// calls and is shared by encryption, decryption and ClearKey.
        /// </summary>
        private const string ContainerName = "MirageWebKeyContainer";
        /// <summary>
        /// Key size in bits; Keysize / 8 = 32 bytes are requested from Rfc2898DeriveBytes, which
        /// makes RijndaelManaged use a 256-bit key.
        /// </summary>
        private const int Keysize = 256;
        /// <summary>
        /// IV reused by every encrypt and decrypt; it must be 16 bytes to match the Rijndael block
        /// size, and changing it makes stored passwords unreadable.
        /// </summary>
        private static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("xs479tyhqdrgxrgb");
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CryptoUtils));

        /// <summary>
        /// Encrypts dest only when its password is non-empty and differs from orig's; for example,
        /// orig "abc" with dest "abc" returns at once, and dest keeps its current value.
        /// </summary>
        public static void EncryptIfNeeded(RvmObjectWIthPassword orig, RvmObjectWIthPassword dest)
        {
            string origPass = orig.Password;
            string destPass = dest.Password;
            if (string.IsNullOrEmpty(destPass))
            {
                // Currently, we don't support deleting a password
                // So if we got a null/empty string - pretend we were asked to keep current password
                return;
            }
            if (destPass.Equals(origPass))
            {
                return;
            }
            Encrypt(dest);
        }

        /// <summary>
        /// Join blocks the caller until DoEncrypt finishes, so on return Password and PasswordSalt
        /// already hold their new values.
        /// </summary>
        public static void Encrypt(RvmObjectWIthPassword rvmObjestWIthPassword)
        {
            Thread encrptyThread = new Thread(DoEncrypt);
            encrptyThread.Start(rvmObjestWIthPassword);
            encrptyThread.Join();
        }

        /// <summary>
        /// An empty or null password leaves the object unchanged, and no PasswordSalt is written.
        /// </summary>
        private static void DoEncrypt(object data)
        {
            RvmObjectWIthPassword rvmObjectWIthPasssword = (RvmObjectWIthPassword)data;
            if (string.IsNullOrEmpty(rvmObjectWIthPasssword.Password))
            {
                return;
            }
            // The GUID's string form is the PBKDF2 password and its 16 bytes are the salt, so the
            // AES key depends only on this GUID; the GUID is kept recoverable through
            // PasswordSalt.
            Guid salt = Guid.NewGuid();
            byte[] passwordBytes = Encoding.UTF8.GetBytes(rvmObjectWIthPasssword.Password);
            Rfc2898DeriveBytes passwordDerivBytes = new Rfc2898DeriveBytes(salt.ToString(), salt.ToByteArray());
            byte[] keyBytes = passwordDerivBytes.GetBytes(Keysize / 8); // 256/8=32 - we want 32 bytes
            using (RijndaelManaged symmetricKey = new RijndaelManaged())
            {
                symmetricKey.Mode = CipherMode.CBC;
                using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(passwordBytes, 0, passwordBytes.Length);
                            // FlushFinalBlock writes the final padded block before ToArray; for
                            // example, a 5-byte password becomes 16 bytes of ciphertext and 24
                            // Base64 characters.
                            cryptoStream.FlushFinalBlock();
                            byte[] cipherTextBytes = memoryStream.ToArray();
                            rvmObjectWIthPasssword.Password = Convert.ToBase64String(cipherTextBytes);

                            //Now encrypting the salt
                            using (RSACryptoServiceProvider rsaCSP = CreateCryptoServiceProvider())
                            {
                                // The true argument selects OAEP padding; a 2048-bit key turns the
                                // 16 GUID bytes into 256 bytes, which become 344 Base64
                                // characters.
                                byte[] saltBytes = rsaCSP.Encrypt(salt.ToByteArray(), true);
                                rvmObjectWIthPasssword.PasswordSalt = Convert.ToBase64String(saltBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deterministic: the salt is clearText in the default encoding, zero-padded because
        /// Rfc2898DeriveBytes rejects salts shorter than 8 bytes; for example, "abc" gives 3 bytes
        /// plus 5 zeros. The key is never stored, so the result can only be compared with another
        /// result.
        /// </summary>
        public static string OneWayEncrypt(string clearText)
        {
            byte[] saltBytes = Encoding.Default.GetBytes(clearText);
            if (saltBytes.Length < 8)
            {
                Array.Resize(ref saltBytes, 8);
            }
            Rfc2898DeriveBytes passwordDerivBytes = new Rfc2898DeriveBytes(clearText, saltBytes);
            byte[] keyBytes = passwordDerivBytes.GetBytes(Keysize / 8); // 256/8=32 - we want 32 bytes
            byte[] passwordBytes = Encoding.UTF8.GetBytes(clearText);
            using (RijndaelManaged symmetricKey = new RijndaelManaged())
            {
                symmetricKey.Mode = CipherMode.CBC;
                using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor,
                            CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(passwordBytes, 0, passwordBytes.Length);
                            cryptoStream.FlushFinalBlock();
                            byte[] cipherTextBytes = memoryStream.ToArray();
                            return Convert.ToBase64String(cipherTextBytes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors Encrypt: DoDecrypt runs on its own thread, and Join waits for it.
        /// </summary>
        public static void Decrypt(RvmObjectWIthPassword rvmObjestWIthPassword)
        {
            Thread decryptThread = new Thread(DoDecrypt);
            decryptThread.Start(rvmObjestWIthPassword);
            decryptThread.Join();
        }

        /// <summary>
        /// Exceptions are caught and logged at Info level, so a failed decryption returns normally
        /// with Password and PasswordSalt unchanged.
        /// </summary>
        private static void DoDecrypt(object data)
        {
            logger.TraceFormat("Starting decription to obj: {0}", data);
            try
            {
                RvmObjectWIthPassword rvmObjectWIthPasssword = (RvmObjectWIthPassword)data;
                Guid salt;

                using (RSACryptoServiceProvider rsaCSP = CreateCryptoServiceProvider())
                {
                    logger.TraceFormat("Trying to convert password salt: '{0}' from base 64 format",
                        rvmObjectWIthPasssword.PasswordSalt);
                    byte[] saltBytes = Convert.FromBase64String(rvmObjectWIthPasssword.PasswordSalt);
                    logger.Trace("Trying to create new Guid from salt");
                    // The container must hold the same key used at encryption, and the decrypted
                    // bytes must be exactly 16 bytes for the Guid constructor.
                    salt = new Guid(rsaCSP.Decrypt(saltBytes, true));
                }

                byte[] cipherTextBytes = Convert.FromBase64String(rvmObjectWIthPasssword.Password);
                Rfc2898DeriveBytes passwordDerivBytes = new Rfc2898DeriveBytes(salt.ToString(), salt.ToByteArray());
                byte[] keyBytes = passwordDerivBytes.GetBytes(Keysize / 8); // 256/8=32 - we want 32 bytes
                using (RijndaelManaged symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
                    {
                        using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // Padding only adds bytes, so plaintext fits in a buffer the size
                                // of the ciphertext; actualLength trims the unused tail.
                                byte[] passwordBytes = new byte[cipherTextBytes.Length];
                                int actualLength = cryptoStream.Read(passwordBytes, 0, passwordBytes.Length);
                                rvmObjectWIthPasssword.Password = Encoding.UTF8.GetString(passwordBytes, 0, actualLength);
                                // After this, a second Decrypt on the same object gets an empty
                                // salt array, fails at RSA decryption, and only logs the failure.
                                rvmObjectWIthPasssword.PasswordSalt = string.Empty;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("Failed to decrypt", ex);
            }
        }


        /// <summary>
        /// Setting PersistKeyInCsp to false asks the CSP to drop the container's key pair;
        /// passwords encrypted earlier then cannot be decrypted, and the next provider creates a
        /// new pair.
        /// </summary>
        public static void ClearKey()
        {
            var rsaCSP = CreateCryptoServiceProvider();
            rsaCSP.PersistKeyInCsp = false;

        }

        /// <summary>
        /// The 2048-bit size applies only when the container has no key yet; otherwise the stored
        /// pair is loaded. Callers own and dispose the returned provider.
        /// </summary>
        private static RSACryptoServiceProvider CreateCryptoServiceProvider()
        {
            CspParameters CSPParams = new CspParameters();
            CSPParams.KeyContainerName = ContainerName;

            return new RSACryptoServiceProvider(2048, CSPParams);
        }
    }
}
