/*
 * Declares a keeper for one image type and identifier. It is initialized with a start time and
 * data totals, records and looks up file signatures, and stores a result status with post-dedup
 * counts. It also saves the subtransaction to a remote server.
 */
using System;
using Ralsalia.Net.Client;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IBranchReflectorSubtransactionKeeper
    {
        bool InitializeKeeper(ImageType imageType, ImageIdentifier imageIdentifier, DateTime startTime, 
            uint totalDataCount, long totalFileSize);
        void StoreFileSignature(Signature signature);
        bool IsSignatureStored(Signature signature);
        void ResetStatistics();
        ServerError Status { get; }
        void StoreResults(ServerError status, uint postDedupDataFileCount, long postDedupFileSize);
        void SaveBranchReflectorSubTransaction(IRemoteServer remoteServer);
        bool IsCurrentSubtransaction(ImageType imageType, ImageIdentifier imageIdentifier);
    }
}
