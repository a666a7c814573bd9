namespace Ralsalia.Server.Common.Dedup
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Ralsalia.Common.Signatures;

    /// <summary>
    /// The data signatures of the files that so many desktops hold that their references are not
    /// counted one by one. The administrator uploads the list as text, one signature (32 hex
    /// digits) a line; it is stored (the common files store) as the signatures' 16 bytes each, the
    /// form this class reads back.
    /// </summary>
    public class CommonFilesList : ICommonFilesList
    {
        private readonly HashSet<Signature> signatures = new HashSet<Signature>();

        /// <summary>
        /// The stored list; null or empty holds no file.
        /// </summary>
        public CommonFilesList(byte[] storedList)
        {
            for (int index = 0; storedList != null && index + Signature.Length <= storedList.Length; index += Signature.Length)
            {
                signatures.Add(Signature.FromByteArray(storedList, index));
            }
        }

        public bool IsFileCommon(Signature dataSignature)
        {
            return signatures.Contains(dataSignature);
        }

        /// <summary>
        /// The uploaded text as the stored form; blank lines are skipped, and a line that is not a
        /// signature throws FormatException.
        /// </summary>
        public static byte[] ConvertList(byte[] payload)
        {
            var result = new MemoryStream();
            using (var reader = new StringReader(Encoding.UTF8.GetString(payload)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    result.Write(new Signature(line.Trim()).Bytes, 0, Signature.Length);
                }
            }
            return result.ToArray();
        }
    }
}
