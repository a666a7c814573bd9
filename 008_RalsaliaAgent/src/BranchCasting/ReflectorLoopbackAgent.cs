/*
 * Acts as a peer cache agent whose "peer" is the local branch reflector cache. It serves
 * base-image file requests by copying each cached file into place and checking its signature.
 * Peer-discovery and lifecycle members are empty or return null. Active and ProceedToServer are
 * always true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;

namespace Ralsalia.Agent.BranchCasting
{
	public class ReflectorLoopbackAgent : IPeerCacheAgentManager, IPeerCacheAgent
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(ReflectorLoopbackAgent));
		private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

		private readonly IBranchReflectorCache cache;

		public bool Active => true;

		public bool ProceedToServer => true;

		public ReflectorLoopbackAgent(IBranchReflectorCache cache)
		{
			this.cache = cache;
		}

		public List<ReflectorInfo> GetPotentialBranchReflectorList()
		{
			// There is no remote reflector here, so both reflector queries return null rather than
			// an empty result.
			return null;
		}

		public ReflectorInfo GetCurrentBranchReflector()
		{
			return null;
		}

		public void Startup()
		{
		}

		public void Shutdown()
		{
		}

		public void RequestBaseImage(long deviceId, ImageInfo imageInfo, IStreamingManifest manifest, IFileCreator fileCreator, bool initiateRetries, OnBaseImageAvailable callback, OnBaseImageEntryAvailable itemCallback)
		{
			logger.DebugFormat("Request BI files from loopback reflector - target: {0}, manifest id: {1}, total files: {2}", imageInfo, manifest.UniqueIdentifier, manifest.TotalDataCount);
			int num = 0;
			// Each distinct signature in the manifest is requested once, to the path the
			// translation table pairs it with.
			IDictionary<Signature, string> dictionary = PeerCacheStaticUtils.PrepareTranslationTable(manifest);
			try
			{
				foreach (KeyValuePair<Signature, string> item in dictionary)
				{
					RequestCachedFile(fileCreator, item.Key, item.Value, itemCallback, ref num);
				}
				// One miss or signature mismatch turns the whole request into FileNotFound, even
				// when all other files were copied.
				ServerError arg = (num <= 0) ? ServerError.Success : ServerError.FileNotFound;
				callback(arg);
			}
			catch (Exception exception)
			{
				logger.Warn("Unhandled exception during loopback request", exception);
				// An exception stops the loop, so files after the failing one are not attempted,
				// and the callback still gets exactly one result.
				callback(ServerError.FileNotFound);
			}
		}

		private void RequestCachedFile(IFileCreator fileCreator, Signature signature, string path, OnBaseImageEntryAvailable itemCallback, ref int missCount)
		{
			using IFileStream cacheFd = cache.OpenFileRead(signature);
			// A null stream means the cache has no entry for this signature, so the miss is
			// counted and no file is created.
			if (cacheFd == null)
			{
				missCount++;
				return;
			}
			using IFileStream fileStream = new SignedFileStream(fileCreator.CreateFile(new FileProperties
			{
				path = path,
				type = FileType.PlainData
			}));
			DataUtils.CopyContent(cacheFd, fileStream);
			// The stream is closed before its Signature is read, so the signature covers the full
			// copied content.
			fileStream.Close();
			// A mismatched file has already been written at path, but no item callback is made and
			// it is counted as a miss.
			if (fileStream.Signature.Equals(signature))
			{
				logger.DebugFormat("File {0} ({1}) found in local cache", path, signature);
				itemCallback(path, signature, cacheFd.Length);
				// Bytes served from the local cache are counted as received from peers.
				statMgr.Add(CounterNames.TotalBytesReceivedFromPeers, cacheFd.Length);
			}
			else
			{
				logger.DebugFormat("Signature mismatch for cached entry: {0} ({1})", signature, path);
				missCount++;
			}
		}

		public void CancelActiveRequests()
		{
		}

		public void UpdateAddressList(AgentInformation[] reflectors)
		{
		}

		public void UpdateActiveReflectors(IList<ReflectorInfo> reflectors)
		{
		}
	}
}
