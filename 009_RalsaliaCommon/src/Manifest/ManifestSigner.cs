using System.IO;
using System.Text;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Computes a manifest's header from its nodes, given in the order they are written: the unique
    /// identifier is the signature of every node's path, type, operation, content, meta signature
    /// and source (and a file's data signature and size), so equal manifests get equal identifiers.
    /// The totals count the files that are not deleted; a file's size counts when its data is part
    /// of the manifest.
    /// </summary>
    public class ManifestSigner
    {
        private readonly SignatureCalc calc = new SignatureCalc();
        private readonly byte[] record = new byte[44];
        private Signature uniqueId;
        private bool finished;

        public uint TotalFileCount { get; private set; }

        public uint TotalDataCount { get; private set; }

        public ulong TotalFileSize { get; private set; }

        public ulong TotalEncryptedSize { get; private set; }

        public uint TotalEncryptedFileCount { get; private set; }

        public Signature UniqueId
        {
            get
            {
                if (!finished)
                {
                    uniqueId = calc.FinishCalculation();
                    calc.Dispose();
                    finished = true;
                }
                return uniqueId;
            }
        }

        public void ProcessVolume(ManifestNode volume, ManifestOperation op, ManifestContent content, Signature metaSignature, int source)
        {
            ProcessNode(volume, op, content, metaSignature, default(Signature), 0, source);
        }

        public void ProcessDir(ManifestNode dir, ManifestOperation op, ManifestContent content, Signature metaSignature, int source)
        {
            ProcessNode(dir, op, content, metaSignature, default(Signature), 0, source);
        }

        public void ProcessFile(FileEntry file, ManifestOperation op, ManifestContent content, Signature metaSignature, Signature dataSignature, int source)
        {
            ProcessNode(file, op, content, metaSignature, dataSignature, file.Size, source);
            if (op == ManifestOperation.Delete)
            {
                return;
            }

            TotalFileCount++;
            if (!ManifestUtils.IsContentData(content))
            {
                return;
            }

            TotalDataCount++;
            TotalFileSize += (ulong)file.Size;
            if ((file.Attributes & FileAttributes.Encrypted) != 0)
            {
                TotalEncryptedFileCount++;
                TotalEncryptedSize += (ulong)file.Size;
            }
        }

        /// <summary>
        /// A parent the streaming writer adds on its own (CretaeParents) is written, and so signed,
        /// as Nop.
        /// </summary>
        private void ProcessNode(ManifestNode node, ManifestOperation op, ManifestContent content, Signature metaSignature, Signature dataSignature, long size, int source)
        {
            record[0] = (byte)node.Type;
            record[1] = (byte)(op == ManifestOperation.CretaeParents ? ManifestOperation.Nop : op);
            record[2] = (byte)content;
            record[3] = 0;
            metaSignature.Bytes.CopyTo(record, 4);
            dataSignature.Bytes.CopyTo(record, 20);
            DataUtils.WriteQword(size, record, 36);
            calc.ProcessBlock(record, 0, record.Length);

            byte[] sourceAndPath = Encoding.Unicode.GetBytes(source + "|" + node.Path + "\0");
            calc.ProcessBlock(sourceAndPath, 0, sourceAndPath.Length);
        }
    }
}
