using System;
using System.Security.Cryptography;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common.Signatures
{
    /// <summary>
    /// Computes signatures: the MD5 of the given content. Blocks are fed with ProcessBlock and the
    /// result taken with FinishCalculation, after which the calculator starts over.
    /// </summary>
    public class SignatureCalc : IDisposable
    {
        private readonly MD5 md5 = MD5.Create();

        public void ProcessBlock(byte[] buffer, int offset, int count)
        {
            md5.TransformBlock(buffer, offset, count, null, 0);
        }

        public Signature FinishCalculation()
        {
            md5.TransformFinalBlock(new byte[0], 0, 0);
            Signature result = new Signature(md5.Hash);
            md5.Initialize();
            return result;
        }

        public Signature CalculateSignature(byte[] data)
        {
            return CalculateSignature(data, 0, data.Length);
        }

        public Signature CalculateSignature(byte[] data, int offset, int count)
        {
            ProcessBlock(data, offset, count);
            return FinishCalculation();
        }

        /// <summary>
        /// The signature of a text is that of its UTF-16 bytes.
        /// </summary>
        public Signature CalculateSignature(string text)
        {
            return CalculateSignature(System.Text.Encoding.Unicode.GetBytes(text));
        }

        public static Signature CalculateSignatureFromString(string text)
        {
            using (SignatureCalc calc = new SignatureCalc())
            {
                return calc.CalculateSignature(text);
            }
        }

        /// <summary>
        /// The signature of the stream's content from its current position to its end.
        /// </summary>
        public Signature CalculateSignature(IFileStream stream)
        {
            var buffer = new byte[65536];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ProcessBlock(buffer, 0, read);
            }
            return FinishCalculation();
        }

        /// <summary>
        /// Paths differing only in case name the same file, so they get the same signature.
        /// </summary>
        public Signature CalculateSignatureFromPath(string path)
        {
            return CalculateSignature(path.ToLowerInvariant());
        }

        /// <summary>
        /// The signature of meta data is the hash of its serialized form.
        /// </summary>
        public static Signature CalculateSignature(MetaData metaData)
        {
            using (SignatureCalc calc = new SignatureCalc())
            {
                byte[] bytes = metaData.Serialize();
                calc.ProcessBlock(bytes, 0, bytes.Length);
                return calc.FinishCalculation();
            }
        }

        /// <summary>
        /// The signature of a stream's data from its current position, reading at most maxBytes.
        /// </summary>
        public static Signature CalculateSignatureFromStream(IFileStream stream, long maxBytes)
        {
            using (SignatureCalc calc = new SignatureCalc())
            {
                var buffer = new byte[64 * 1024];
                long left = maxBytes;
                while (left > 0)
                {
                    int read = stream.Read(buffer, 0, (int) Math.Min(buffer.Length, left));
                    if (read <= 0)
                    {
                        break;
                    }
                    calc.ProcessBlock(buffer, 0, read);
                    left -= read;
                }
                return calc.FinishCalculation();
            }
        }

        public void Dispose()
        {
            ((IDisposable)md5).Dispose();
        }
    }
}
