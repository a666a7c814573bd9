/*
 * Wraps a file stream so that reads check the data against an expected signature and turn I/O
 * failures into VssFailure. Each BeginRead routes completion through an IoItemCompleteHandler. The
 * handler feeds the bytes into a running signature, and when the position reaches the end it
 * compares the result and calls onSignatureMismatch if they differ.
 */
using System;
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
	public class VssErrorHandlingFileStream : FileStreamDecorator
	{
		public VssErrorHandlingFileStream(string path, IFileStream srcStream, Signature expectedSignature, Action onSignatureMismatch) : base(path, srcStream)
		{
			this.expectedSignature = expectedSignature;
			this.onSignatureMismatch = onSignatureMismatch;
			this.accumulatedSignature = new SignatureCalc();
		}

		public override void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie)
		{
			VssErrorHandlingFileStream.IoItemCompleteHandler ioItemCompleteHandler = new VssErrorHandlingFileStream.IoItemCompleteHandler(onReadComplete, this);
			try
			{
				this.srcStream.BeginRead(buffer, offset, count, new FileIoEventHandler(ioItemCompleteHandler.OnComplete), cookie);
			}
			catch (IOException)
			{
				// A synchronous IOException is reported through the same completion path, as an
				// IoError that the handler then turns into VssFailure.
				ioItemCompleteHandler.OnComplete(this, IoStatus.IoError, buffer, count, cookie);
			}
		}

		private void OnComplete(IoStatus status, byte[] buffer, int byteCount)
		{
			// After any failed read the mismatch callback is dropped, so a later signature
			// difference on this stream never calls it.
			if (!status.IsSuccess)
			{
				this.onSignatureMismatch = null;
				return;
			}
			// Reads must complete in file order for the running signature to match, because each
			// block is appended as it arrives.
			this.accumulatedSignature.ProcessBlock(buffer, 0, byteCount);
			// The comparison runs only on the completion that reaches the end of the stream. For
			// an empty file that is the first completion.
			if (base.Position >= base.Length && !this.expectedSignature.Equals(this.accumulatedSignature.FinishCalculation()) && this.onSignatureMismatch != null)
			{
				this.onSignatureMismatch();
			}
		}

		private Action onSignatureMismatch;

		private readonly SignatureCalc accumulatedSignature;

		private Signature expectedSignature;

		private class IoItemCompleteHandler
		{
			public IoItemCompleteHandler(FileIoEventHandler handler, VssErrorHandlingFileStream source)
			{
				this.handler = handler;
				this.source = source;
			}

			public void OnComplete(IFileStream underlyingSource, IoStatus status, byte[] buffer, int byteCount, object cookie)
			{
				// IoError from the underlying stream is reported to the caller as VssFailure;
				// other statuses pass through unchanged.
				status = IoItemCompleteHandler.FixStatusOnIoError(status);
				try
				{
					this.source.OnComplete(status, buffer, byteCount);
				}
				catch (IOException)
				{
					// An IOException thrown during the signature check is not passed on. It
					// becomes a VssFailure status, and the caller's handler still runs.
					status = IoStatus.VssFailure;
				}
				this.handler(this.source, status, buffer, byteCount, cookie);
			}

			private static IoStatus FixStatusOnIoError(IoStatus status)
			{
				if (status != IoStatus.IoError)
				{
					return status;
				}
				return IoStatus.VssFailure;
			}

			private readonly FileIoEventHandler handler;

			private readonly VssErrorHandlingFileStream source;
		}
	}
}
