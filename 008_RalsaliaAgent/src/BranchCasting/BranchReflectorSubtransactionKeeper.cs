/*
 * Tracks one branch reflector sub-transaction at a time and sends its totals to the server when it
 * ends. InitializeKeeper opens or extends the sub-transaction, and StoreFileSignature records each
 * file obtained from peers. StoreResults records the final status and post-dedup totals, and
 * SaveBranchReflectorSubTransaction reports everything through IRemoteServer and then resets.
 * Status doubles as the state flag: InconsistentReflectorState means there is no legal
 * sub-transaction, and InProgress means it has started but has no result yet.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Net.Client;

namespace Ralsalia.Agent.BranchCasting
{
	public class BranchReflectorSubtransactionKeeper : IBranchReflectorSubtransactionKeeper
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorSubtransactionKeeper));
		private readonly long branchReflectorContextId;

		/// <summary>
		/// This set is replaced, not cleared, by ResetStatistics. A sub-transaction counts as
		/// initialized only once at least one signature has been stored in it.
		/// </summary>
		private HashSet<Signature> filesFromPeers;

		private TransactionType TransactionType { get; set; }

		private ImageIdentifier BaseImageIdentifier { get; set; }

		private DateTime StartTime { get; set; }

		private uint TotalDataFileCount { get; set; }

		private long TotalFileSize { get; set; }

		public ServerError Status { get; private set; }

		private uint PostDedupDataFileCount { get; set; }

		private long PostDedupFileSize { get; set; }

		/// <summary>
		/// This is true only after InitializeKeeper has set a legal status and StoreFileSignature
		/// has added a signature since the last reset.
		/// </summary>
		private bool IsSubtransactionInitialized
		{
			get
			{
				return filesFromPeers.Count > 0 && IsSubtransactionLegal();
			}
		}

		private bool IsSubtransactionLegal()
		{
			return Status != ServerError.InconsistentReflectorState;
		}

		public BranchReflectorSubtransactionKeeper(long branchReflectorContextId)
		{
			this.branchReflectorContextId = branchReflectorContextId;
			// The keeper starts in InconsistentReflectorState, so StoreResults is ignored until
			// InitializeKeeper has run.
			ResetStatistics();
		}

		private static TransactionType GetTransactionTypeFromImageType(ImageType imageType)
		{
			// Image types not listed map to the default TransactionType, and
			// SaveBranchReflectorSubTransaction refuses to send that value.
			return imageType switch
			{
				ImageType.BI => TransactionType.UpdateBaseImage, 
				ImageType.Machine => TransactionType.RestorePrefetch, 
				ImageType.MachineStreaming => TransactionType.RestoreStreaming, 
				ImageType.Win7Migration => TransactionType.WindowsOsMigration, 
				ImageType.BICaching => TransactionType.BaseImageCaching, 
				ImageType.DriversNToolsCaching => TransactionType.DriversAndToolsCaching, 
				ImageType.Drivers => TransactionType.DriversAndTools, 
				ImageType.DeviceProvisioning => TransactionType.DeviceProvisioning, 
				_ => default(TransactionType), 
			};
		}

		/// <summary>
		/// This returns false for a different image while one is active, and for a zero
		/// totalDataCount; otherwise it returns true.
		/// </summary>
		public bool InitializeKeeper(ImageType imageType, ImageIdentifier imageIdentifier, DateTime startTime, uint totalDataCount, long totalFileSize)
		{
			if (IsSubtransactionInitialized)
			{
				if (IsCurrentSubtransaction(imageType, imageIdentifier))
				{
					// A repeat call for the same image only raises the totals and never lowers
					// them. For example, a count of 40 followed by 30 keeps 40.
					if (TotalDataFileCount < totalDataCount)
					{
						TotalDataFileCount = totalDataCount;
					}
					if (TotalFileSize < totalFileSize)
					{
						TotalFileSize = totalFileSize;
					}
				}
				else
				{
					// A different image or transaction type cannot replace a sub-transaction that
					// already holds peer files.
					return false;
				}
			}
			else if (totalDataCount > 0)
			{
				// Starting fresh discards any stored signatures. IsSubtransactionInitialized stays
				// false until a new signature is stored.
				ResetStatistics();
				TransactionType = GetTransactionTypeFromImageType(imageType);
				BaseImageIdentifier = imageIdentifier;
				StartTime = startTime;
				TotalDataFileCount = totalDataCount;
				TotalFileSize = totalFileSize;
				Status = ServerError.InProgress;
			}
			// When nothing is initialized and totalDataCount is 0, no state changes and the call
			// reports false.
			return totalDataCount != 0;
		}

		public void StoreFileSignature(Signature signature)
		{
			filesFromPeers.Add(signature);
		}

		public bool IsSignatureStored(Signature signature)
		{
			return filesFromPeers.Contains(signature);
		}

		public void ResetStatistics()
		{
			filesFromPeers = new HashSet<Signature>();
			// Status is set back to the illegal state, so StoreResults is ignored until
			// InitializeKeeper starts a new sub-transaction.
			Status = ServerError.InconsistentReflectorState;
		}

		public void StoreResults(ServerError status, uint postDedupDataFileCount, long postDedupFileSize)
		{
			// Results arriving after a reset, or before any initialization, are dropped.
			if (IsSubtransactionLegal())
			{
				Status = status;
				PostDedupDataFileCount = postDedupDataFileCount;
				PostDedupFileSize = postDedupFileSize;
			}
		}

		public void SaveBranchReflectorSubTransaction(IRemoteServer remoteServer)
		{
			// Sending needs stored peer files, a final status other than InProgress, and a mapped
			// transaction type. Otherwise the call does nothing and the state is kept.
			if (IsSubtransactionInitialized && Status != ServerError.InProgress && TransactionType != default(TransactionType))
			{
				// The logged figures are total minus post-dedup. For example, 100 files with 60
				// remaining after dedup logs 40.
				logger.DebugFormat("Saving branch reflector sub transaction details: downloaded = {0} files / {1} bytes", TotalDataFileCount - PostDedupDataFileCount, TotalFileSize - PostDedupFileSize);
				StatReport.ExtractBranchReflectorTransportSavings(out var savedFileBytes, out var savedFileCount, branchReflectorContextId);
				remoteServer.AddProxySubTransaction(Status, TransactionType, BaseImageIdentifier, StartTime, DateTime.UtcNow, TotalDataFileCount, PostDedupDataFileCount, TotalFileSize, PostDedupFileSize, savedFileBytes, savedFileCount);
				// Resetting after the send means a second call will not report the same
				// sub-transaction again.
				ResetStatistics();
			}
		}

		public bool IsCurrentSubtransaction(ImageType imageType, ImageIdentifier imageIdentifier)
		{
			return TransactionType == GetTransactionTypeFromImageType(imageType) && BaseImageIdentifier == imageIdentifier;
		}
	}
}
