#if !COMPACT_FRAMEWORK

using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Ralsalia.Common
{
    public class Scrambler : IScrambler
    {
        #region Members and constructors

        static readonly byte[] defaultKey = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        static readonly byte[] iv = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        const int KeyLength = 8;
        readonly byte[] key;

        public Scrambler(byte[] customKey)
        {
            key = new byte[KeyLength];
            if (customKey == null || customKey.Length < KeyLength)
            {
                Array.Copy(defaultKey, key, KeyLength);
                if (customKey != null) Array.Copy(customKey, key, customKey.Length);
            }
            else Array.Copy(customKey, key, KeyLength);
        }

        public Scrambler()
            : this(defaultKey)
        { }
        
        #endregion

        #region IScrambler Members

        public string Descramble(string data)
        {
            var arr = Convert.FromBase64String(data);
            var retArr = Descramble(arr);
            return Encoding.Unicode.GetString(retArr);
        }

        public byte[] Descramble(byte[] data)
        {
            var des = new DESCryptoServiceProvider();

            using (var memStreamOut = new MemoryStream())
            using (var cryStream = new CryptoStream(memStreamOut, des.CreateDecryptor(key, iv), CryptoStreamMode.Write))
            {
                cryStream.Write(data, 0, data.Length);
                cryStream.FlushFinalBlock();

                return memStreamOut.ToArray();
            }            
        }

        public string Scramble(string data)
        {
            byte[] arr = Encoding.Unicode.GetBytes(data);
            var retArr = Scramble(arr);
            return Convert.ToBase64String(retArr);
        }

        public byte[] Scramble(byte[] data)
        {
            var des = new DESCryptoServiceProvider();
            
            using(var memStreamOut = new MemoryStream())
            using(var cryStream = new CryptoStream(memStreamOut, des.CreateEncryptor(key, iv), CryptoStreamMode.Write))
            {
                cryStream.Write(data, 0, data.Length);
                cryStream.FlushFinalBlock();

                return memStreamOut.ToArray();
            }
        }
        #endregion

    }
}
#endif
