using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.BackRunner.Drivers
{
    /// <summary>
    /// Signs an INF file by its content, read from the given file system.
    /// </summary>
    public class InfSignatureCalc : IInfSignatureCalc
    {
        private readonly IReadOnlyFileSystem fileSystem;

        public InfSignatureCalc(IReadOnlyFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public Signature CalculateSignature(string infPath)
        {
            using (IFileStream stream = fileSystem.OpenFileRead(new FileProperties { path = infPath, type = FileType.PlainData }))
            {
                return SignatureCalc.CalculateSignatureFromStream(stream, long.MaxValue);
            }
        }
    }
}
