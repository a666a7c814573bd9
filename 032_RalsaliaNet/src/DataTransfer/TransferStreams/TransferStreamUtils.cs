/*
 * Compares a stream's actual signature with the expected one in its info. The check is skipped
 * when the expected signature is null or empty, and only traced when the actual signature is null.
 * A mismatch throws a SignatureMismatchException typed as data or metadata by the stream type.
 */
using Ralsalia.Common.ChunkStore;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using System;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public static class TransferStreamUtils
    {
        public static void ValidateSignature(Signature actualSig, TransferStreamInfo info, ILogger logger)
        {
            logger.VerboseFormat("Validating signature for {0}", info);
            Signature expectedSig = info.Signature;
            // No expected signature means nothing to compare against, so the check passes.
            if (expectedSig.IsNull || expectedSig.Equals(Signature.EmptySignature))
            {
                logger.VerboseFormat("Skipping signature validation for {0}", info);
                return;
            }

            if (!actualSig.IsNull)
            {
                if (!actualSig.Equals(expectedSig))
                {
                    // The mismatch type follows the stream type: data streams report
                    // DataSignatureMismatch, and any other stream reports
                    // MetaDataSignatureMismatch.
                    throw new SignatureMismatchException(expectedSig, actualSig, info.ToString(), info.Name, 
                        info.IsStreamTypeData() ? 
                        SignatureMismatchType.DataSignatureMismatch : 
                        SignatureMismatchType.MetaDataSignatureMismatch);
                }
            }
            else
            {
                logger.TraceFormat("Unable to validate signature for {0} - actual signature is undefined", info);
            }
        }
    }
}
