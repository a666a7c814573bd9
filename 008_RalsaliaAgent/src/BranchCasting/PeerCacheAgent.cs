/*
 * Fetches base-image files from a branch reflector and writes them locally. RequestBaseImage
 * connects on demand, with a cooldown after a failed connect, waits for the proximity echo test
 * and then sends a single image request listing the manifest's signatures. The reflector answers
 * with OpenStream, stream-block and XmitComplete messages. Each block is written asynchronously,
 * and the next message is read only after the write finishes. Each finished file is checked
 * against its announced signature before being reported. activeRequest holds the pending connect
 * or image request, and NotifyWaitingRequests completes and clears it on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Exceptions;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Transport;


namespace Ralsalia.Agent.BranchCasting
{
    public class PeerCacheAgent : IPeerCacheAgent, IRemotePeer, IRpcDispatchable
    {
        /// <summary>
        /// Per-stream record of the target file, its path and the signature announced in
        /// OpenStream, checked when the last block arrives.
        /// </summary>
        private class StreamInfo : IStreamInfo
        {
            public int StreamId { get; private set; }
            public IFileStream Stream { get; private set; }
            public string Path { get; private set; }
            public Signature Signature { get; private set; }

            public StreamInfo(int streamID, IFileStream stream, string path, Signature signature)
            {
                StreamId = streamID;
                Stream = stream;
                Path = path;
                Signature = signature;
            }
        }

        public interface IStreamInfo
        {
            IFileStream Stream { get; }
        }

        private static readonly Ralsalia.Common.Logger.ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(PeerCacheAgent));
        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

        private readonly IPeerConnector connector;
        private readonly IPeerEnvironment env;
        /// <summary>
        /// Keyed by the stream id from OpenStream. An entry lives until its last block is written
        /// or CloseActiveStreams runs.
        /// </summary>
        public IDictionary<int, IStreamInfo> ActiveStreams { get; set; }

        private IRemotePeerChannel proxy;
        private IProximityTester proximityTester;
        /// <summary>
        /// MinValue lets the first connect proceed without waiting out the cooldown.
        /// </summary>
        private DateTime lastFailedConnectionAttempt;
        private PeerRequestInfo activeRequest;

        public PeerCacheAgent(IPeerConnector connector, IPeerEnvironment env)
        {
            this.connector = connector;
            this.env = env;
            CommonInit();
        }

        private void CommonInit()
        {
            this.lastFailedConnectionAttempt = DateTime.MinValue;
            this.activeRequest = null;
            ActiveStreams = new Dictionary<int, IStreamInfo>();
        }

        public void Startup()
        {
        }

        public void Shutdown()
        {
            Disconnect();
            // The channel is dropped first, and then any pending connect or image request is
            // completed with NetworkError.
            NotifyWaitingRequests(ServerError.NetworkError);
        }

        public void RequestBaseImage(long deviceId, ImageInfo imageInfo, IStreamingManifest manifest, IFileCreator fileCreator, bool initiateRetries,
            OnBaseImageAvailable callback, OnBaseImageEntryAvailable itemCallback)
        {
            logger.DebugFormat("Request BI files from peers/reflector - target: {0}, manifest id: {1}, total files: {2}", imageInfo, manifest.UniqueIdentifier, manifest.TotalDataCount);

            // When connecting fails, the caller's callback gets that status and no request is
            // sent.
            ReconnectIfNeeded(status =>
            {
                if (!status.IsSuccess)
                {
                    callback(status);
                    return;
                }

                ProcessRequest(deviceId, imageInfo, manifest, fileCreator, initiateRetries, callback, itemCallback);
            });
        }

        private void ProcessRequest(long deviceId, ImageInfo imageInfo, IEnumerable<ManifestNode> manifest, IFileCreator fileCreator, bool initiateRetries,
            OnBaseImageAvailable callback, OnBaseImageEntryAvailable itemCallback)
        {
            try
            {
                // Only one request may be pending; a second one is rejected with
                // InvalidAgentState.
                if (activeRequest != null)
                {
                    callback(ServerError.InvalidAgentState);
                    return;
                }

                // The table maps each signature to its local path, and its keys become the
                // requested signature list, so each signature is requested once.
                var requestedFiles = PeerCacheStaticUtils.PrepareTranslationTable(manifest);
                activeRequest = new PeerRequestBaseImageInfo(requestedFiles, fileCreator, callback, itemCallback);
                proxy.RequestImage(deviceId, imageInfo, ExtractSignatures(requestedFiles), initiateRetries);
            }
            catch (NullReferenceException)
            {
                logger.Warn("Request have been already cancelled");
                // Cancel and disconnect clear proxy, so a request sent on a closed connection ends
                // here, and the request just stored is completed with NetworkError.
                NotifyWaitingRequests(ServerError.NetworkError);
            }
            catch (Exception e)
            {
                logger.Warn("Unhandled exception while requesting the file from the proxy", e);
                // If a request was already stored, it is completed through its own callback;
                // otherwise the caller's callback receives the error.
                CleanupOnFailure(ServerError.NetworkError, serverError => callback(serverError));
            }
        }

        public void CancelActiveRequests()
        {
            // Disconnect and the subsequent callback will finish the active requests
            Disconnect();
            // Whichever of this call and OnDisconnect runs first completes the request; the other
            // finds activeRequest already cleared.
            CompleteTransactions(ServerError.CancelledByUser);
        }

        public void RequestFile(Signature signature)
        {
            throw new InvalidOperationException("RequestFile is not allowed for cache agent");
        }

        public void RequestImage(long deviceId, ImageInfo imageInfo, Signature[] signatures, bool initiateRetries)
        {
            throw new InvalidOperationException("RequestBaseImage is not allowed for cache agent");
        }

        public void OpenStream(int streamId, Signature signature)
        {
            if (activeRequest == null)
            {
                throw new InvalidOperationException("OpenStream received for without request");
            }

            var path = activeRequest.GetPath(signature);
            // The request maps the signature to its path, and its own creator makes the file as
            // plain data.
            var file = activeRequest.FileCreator.CreateFile(new FileProperties { path = path, type = FileType.PlainData });

            // If no file is created, no stream is registered, and blocks for that stream id then
            // throw as unknown.
            if (file != null)
            {
                ActiveStreams[streamId] = new StreamInfo(streamId, new SignedFileStream(file), path, signature);
            }
        }

        public void XmitStreamBlock(int streamId, byte[] block, bool isLast)
        {
            IStreamInfo info;
            if (!ActiveStreams.TryGetValue(streamId, out info))
            {
                throw new InvalidOperationException("Received block for unknown stream");
            }

            // The next message is not read here. OnWriteComplete calls ReadNextMessage, so the
            // reflector's blocks are received only as fast as they are written.
            info.Stream.BeginWrite(block, 0, block.Length,
                (src, status, buffer, count, cookie) => OnWriteComplete((StreamInfo)info, isLast), null);
        }

        private void OnWriteComplete(StreamInfo streamInfo, bool isLast)
        {
            // Cancel and disconnect clear the proxy before they close the streams and complete the
            // request, so a write that completes after them has nothing left to report or read.
            var channel = proxy;
            if (channel == null)
            {
                logger.Debug("Write completed after the connection to the reflector was closed.");
                return;
            }

            if (isLast)
            {
                // Length is read before Close for the byte counter and the completion report.
                var newFileLength = streamInfo.Stream.Length;
                streamInfo.Stream.Close();
                ActiveStreams.Remove(streamInfo.StreamId);

                // The signature computed while writing must equal the one announced in OpenStream.
                // On a mismatch the file is only logged and is not reported as completed.
                if (streamInfo.Stream.Signature.Equals(streamInfo.Signature))
                {
                    statMgr.Add(CounterNames.TotalBytesReceivedFromPeers, newFileLength);
                    var request = activeRequest;
                    // Null streams are not reported. activeRequest is copied to a local first,
                    // since completion can clear the field.
                    if (streamInfo.Stream.GetHints() != FileStreamFlags.NullStream && request != null)
                    {
                        request.OnFileCompleted(streamInfo.Path, streamInfo.Signature, newFileLength);
                    }
                }
                else
                {
                    logger.DebugFormat("Signature validation failed for received file, expected: {0}, received: {1}", streamInfo.Signature, streamInfo.Stream.Signature);
                }
            }

            // The next message is read after every block, last or not, because this agent does not
            // receive after stream blocks automatically.
            channel.ReadNextMessage();
        }

        public void XmitComplete(ServerError status)
        {
            CompleteTransactions(status);
        }

        public void Echo(bool request)
        {
            if (request)
            {
                logger.DebugFormat("ECHO requests are not supported by PeerCacheAgent");
                return;
            }

            if (proximityTester == null)
            {
                logger.Debug("Received unexpected echo response.");
                return;
            }

            // Results count only once HandleEchoResponse returns true. Success releases the
            // waiting connect request; failure drops the channel and fails the request with
            // NetworkError.
            if (proximityTester.HandleEchoResponse())
            {
                if (proximityTester.Success)
                {
                    NotifyWaitingRequests(ServerError.Success);
                }
                else
                {
                    logger.DebugFormat("Proximity check failed for {0}. Disconnecting.", connector.Host);
                    Disconnect();
                    NotifyWaitingRequests(ServerError.NetworkError);
                }
            }
        }

        #region ChannelEventHandler
        public void OnConnect()
        {
            logger.DebugFormat("Connected to Branch Reflector {0}", connector.Host);

            // The connect request stays pending until the proximity test answers.
            proxy = connector.EndConnect(env.ProxyContextId);
            proximityTester = env.CreateProximityTester(proxy);
            proximityTester.StartTest();
        }

        public void OnConnectFailure(SocketError status)
        {
            logger.DebugFormat("Unable to connect to Branch Reflector {0}, SocketError={1}", connector.Host, status);

            // EndConnect is still called on failure, but its result is discarded.
            connector.EndConnect(env.ProxyContextId);

            proxy = null;

            //
            // Mark the last time we attempted to connect to the
            // proxy and report the error to our callback.
            //
            lastFailedConnectionAttempt = DateTime.Now;
            NotifyWaitingRequests(ServerError.ConnectFailure);
        }

        public void OnDisconnect(AbortCompletedCallback abortCallback)
        {
            logger.DebugFormat("Disconnected from Branch Reflector {0}", connector.Host);

            proxy = null;

            // Pending work is completed before abortCallback, so the transport is told the abort
            // finished only after the streams are closed.
            CompleteTransactions(ServerError.NetworkError);
            
            abortCallback();
        }

        private void CompleteTransactions(ServerError status)
        {
            CloseActiveStreams();
            NotifyWaitingRequests(status);
        }
        #endregion

        #region RpcDispatchable
        public bool MethodPerformsReceiveNextManually(MessageOpcode opcode)
        {
            switch (opcode)
            {
                case MessageOpcode.PeerXmitStreamBlock:
                    // Stream blocks are followed by a manual read from OnWriteComplete; every
                    // other opcode gets an automatic one.
                    return true;
                default:
                    return false;
            }
        }
        #endregion

        private void ReconnectIfNeeded(Action<ServerError> callback)
        {
            try
            {
                if (!ShouldReconnect())
                {
                    //
                    // Schedule the callback on the environment's thread pool
                    // so that we don't block the caller.
                    //
                    ServerError status = (proxy != null) ? ServerError.Success : ServerError.ConnectFailure;
                    env.ThreadServices.QueueWorkItem(() => callback(status));
                    return;
                }

                // Stored so that OnConnectFailure or the echo result can complete it.
                activeRequest = new PeerConnectRequestInfo(callback);
                connector.ConnectAsync(this);
            }
            catch (Exception e)
            {
                logger.Warn("Unhandled exception during connect", e);
                CleanupOnFailure(ServerError.NetworkError, callback);
            }
        }

        /// <summary>
        /// Example: with a cooldown of 30000 ms and a failure 10 seconds ago, 10000 &lt; 30000, so
        /// no attempt is made and the caller gets ConnectFailure.
        /// </summary>
        private bool ShouldReconnect()
        {
            if (connector == null)
            {
                return false;
            }

            if (proxy != null)
            {
                return false;
            }

            // If the connection is null, we only want to attempt
            // a connect if the last attempt wasn't too recent
            return (DateTime.Now - lastFailedConnectionAttempt).TotalMilliseconds >= env.ConnectionCooldownTime;
        }

        private void CloseActiveStreams()
        {
            foreach (var streamInfo in ActiveStreams.Values)
            {
                streamInfo.Stream.Close();
            }

            ActiveStreams.Clear();
        }

        /// <summary>
        /// Synchronized on this instance, so the read-and-clear of activeRequest happens once per
        /// request; the callback runs later on the thread pool.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void NotifyWaitingRequests(ServerError status)
        {
            if (activeRequest != null)
            {
                var request = activeRequest;
                activeRequest = null;
                env.ThreadServices.QueueWorkItem(() => request.OnComplete(status));
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CleanupOnFailure(ServerError status, Action<ServerError> callback)
        {
            // The call to NotifyWaitingRequests re-enters the same monitor, which the same thread
            // may do.
            if (activeRequest != null)
            {
                NotifyWaitingRequests(status);
                return;
            }

            env.ThreadServices.QueueWorkItem(() => callback(status));
        }

        private static Signature[] ExtractSignatures(IDictionary<Signature, string> requestedFiles)
        {
            Signature[] array = new Signature[requestedFiles.Count];
            requestedFiles.Keys.CopyTo(array, 0);
            return array;
        }

        private void Disconnect()
        {
            // Clearing proxy marks the agent as disconnected, both for ShouldReconnect and for
            // writes still in flight.
            if (proxy != null)
            {
                proxy.Disconnect();
                proxy = null;
            }
        }
    }
}
