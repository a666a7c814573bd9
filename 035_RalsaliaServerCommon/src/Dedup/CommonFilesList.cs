using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Ralsalia.Server.Common.Dedup
{
    /// <summary>
    /// The data signatures of files common to most desktops (system files), whose SIS entries are
    /// kept for good from their first reference. The list is uploaded as text, one signature (hex)
    /// a line, and kept in the database's image store as the signatures' bytes; a server reads it
    /// on its first question.
    /// </summary>
    public class CommonFilesList : ICommonFilesList
    {
        private readonly IServerCommonEnvironment environment;
        private HashSet<Signature> signatures;

        public CommonFilesList(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        /// <summary>
        /// The signatures of the uploaded text, 16 bytes each; blank lines are skipped, and a line
        /// is taken up to its first space, tab or comma.
        /// </summary>
        public static byte[] ConvertList(byte[] payload)
        {
            using (var stored = new MemoryStream())
            using (var reader = new StringReader(Encoding.UTF8.GetString(payload)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 0)
                    {
                        byte[] bytes = new Signature(fields[0]).Bytes;
                        stored.Write(bytes, 0, bytes.Length);
                    }
                }
                return stored.ToArray();
            }
        }

        public bool IsFileCommon(Signature dataSignature)
        {
            HashSet<Signature> common = signatures;
            if (common == null)
            {
                common = new HashSet<Signature>();
                byte[] stored = new CommonFilesStore(environment).GetData();
                for (int offset = 0; stored != null && offset + Signature.Length <= stored.Length; offset += Signature.Length)
                {
                    common.Add(Signature.FromByteArray(stored, offset));
                }
                signatures = common;
            }
            return common.Contains(dataSignature);
        }
    }
}
