/*
 * Walks a streaming manifest and records, for each data or metadata signature, the highest
 * priority any node gives it. The walk registers itself with the stoppable-queue status, checks
 * after every node whether it must stop, and always unregisters at the end. GetPriorities returns
 * the live dictionary, and it keeps adding up across calls.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.Handlers
{
	public class AgentManifestPreprocessing
	{
		public AgentManifestPreprocessing(IStoppableQueueStatus shouldStop)
		{
			this.shouldStop = shouldStop;
		}

		public void PreprocessManifest(IStreamingManifest manifest, IStagingArea stagingArea)
		{
			// This object is the identity used to register, check and end this one walk.
			object stoppableTaskId = new object();
			this.shouldStop.StoppableTaskStarted(stoppableTaskId);
			try
			{
				foreach (ManifestNode manifestNode in manifest)
				{
					AgentManifestPreprocessing.UpdateDataPriority(this.priorities, manifestNode);
					AgentManifestPreprocessing.UpdateMetaPriority(this.priorities, manifestNode);
					// The check comes after both updates, so the node being processed is recorded
					// before a stop takes effect.
					this.CheckForTermination(stoppableTaskId);
				}
			}
			finally
			{
				// Unregistering is in finally so that it happens on a stop or on any exception.
				this.CleanRun(stoppableTaskId);
			}
		}

		public IDictionary<Signature, uint> GetPriorities()
		{
			return this.priorities;
		}

		private static void UpdateDataPriority(IDictionary<Signature, uint> priorities, ManifestNode node)
		{
			if (ManifestUtils.IsContentData(node.Content))
			{
				FileEntry fileEntry = (FileEntry)node;
				AgentManifestPreprocessing.UpdateMaxPriority(priorities, fileEntry.DataSignature, fileEntry.Priority);
			}
		}

		private static void UpdateMetaPriority(IDictionary<Signature, uint> priorities, ManifestNode node)
		{
			// Deleted nodes add no metadata priority, but a data entry is still counted by
			// UpdateDataPriority whatever its operation.
			if (node.Operation != ManifestOperation.Delete && ManifestUtils.IsContentMeta(node.Content))
			{
				AgentManifestPreprocessing.UpdateMaxPriority(priorities, node.MetaSignature, node.Priority);
			}
		}

		/// <summary>
		/// This keeps the maximum priority per signature. For example, with 3 stored, 5 replaces it
		/// and 2 leaves 3.
		/// </summary>
		private static void UpdateMaxPriority(IDictionary<Signature, uint> priorities, Signature signature, uint newPriority)
		{
			uint val;
			if (!priorities.TryGetValue(signature, out val))
			{
				priorities.Add(signature, newPriority);
				return;
			}
			uint num = Math.Max(val, newPriority);
			if (num > val)
			{
				priorities[signature] = num;
			}
		}

		private void CheckForTermination(object taskId)
		{
			if (this.shouldStop.TerminateTaskIfShouldStop(taskId))
			{
				AgentManifestPreprocessing.logger.Debug("GetPriorities stopped mid work due to disconnect.");
				// The exception leaves priorities partly updated, with every node before the stop
				// already merged in.
				throw new OperationCanceledException("Operation cancelled due to network disconnect");
			}
		}

		private void CleanRun(object taskId)
		{
			this.shouldStop.StoppableTaskTerminated(taskId);
		}

		private static readonly ILogger logger = LogFactory.GetLogger(typeof(AgentManifestPreprocessing));

		private readonly IStoppableQueueStatus shouldStop;

		/// <summary>
		/// This dictionary is never cleared, so each manifest processed adds to the priorities of
		/// earlier ones.
		/// </summary>
		private readonly IDictionary<Signature, uint> priorities = new Dictionary<Signature, uint>();
	}
}
