using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// Signs what is written through it: while the writes run in order from the start, their
    /// signature is calculated on the way, and on Close it is given to the wrapped stream and
    /// reported as this stream's signature. Once a write goes elsewhere, the wrapped stream's own
    /// signature stands.
    /// </summary>
    public class SignedFileStream : FileStreamDecorator
    {
        private SignatureCalc calc = new SignatureCalc();
        private long signedLength;
        private Signature? signature;

        public SignedFileStream(IFileStream stream)
            : base(stream.Path, stream)
        {
            if (stream.Position != 0)
            {
                StopSigning();
            }
        }

        public override Signature Signature
        {
            get { return signature ?? base.Signature; }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Sign(buffer, offset, count);
            base.Write(buffer, offset, count);
        }

        public override void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
        {
            Sign(buffer, offset, count);
            base.BeginWrite(buffer, offset, count, onWriteComplete, cookie);
        }

        public override void Seek(long offset)
        {
            if (offset != signedLength)
            {
                StopSigning();
            }
            base.Seek(offset);
        }

        public override void Close()
        {
            Finish();
            base.Close();
        }

        public override void Close(System.Action<IoStatus> onCloseStreamComplete)
        {
            Finish();
            base.Close(onCloseStreamComplete);
        }

        public override void Dispose()
        {
            Finish();
            base.Dispose();
        }

        private void Sign(byte[] buffer, int offset, int count)
        {
            if (calc != null)
            {
                calc.ProcessBlock(buffer, offset, count);
                signedLength += count;
            }
        }

        private void Finish()
        {
            if (calc == null)
            {
                return;
            }
            signature = calc.FinishCalculation();
            StopSigning();
            srcStream.SetSignature(signature.Value);
        }

        private void StopSigning()
        {
            if (calc != null)
            {
                calc.Dispose();
                calc = null;
            }
        }
    }
}
