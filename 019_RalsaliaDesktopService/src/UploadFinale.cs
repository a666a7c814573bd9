/*
 * Chooses the recovery step after an upload fails with a server error. The static HandleError
 * builds a fresh instance, which takes the event logger, container and desktop service from
 * T.Self. Go then switches on the error code. Encrypted-file errors, aborted uploads and VSS
 * errors whose snapshot check throws return after their own cancel. Signature mismatches, VSS
 * errors with a snapshot that validates, and any other code fall through to the shared path:
 * MarkFailure, then FailUpload, which marks a light scan and cancels the transfer and reconnects.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class UploadFinale
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof (UploadFinale));
        public static void HandleError(ServerError errorCode)
        {
            // A new instance per call means the services are looked up at the time of each error,
            // not cached across errors.
            new UploadFinale().Go(errorCode);
        }

        private IEventLogger eventLogger;
        private IContainer container;
        private IDesktopService desktopService;
        
        private UploadFinale()
        {
            eventLogger = T.Self.GetEventLogger();
            container = T.Self.GetContainer();
            desktopService = T.Self.GetDesktopService();
        }

        private void Go(ServerError errorCode)
        {
            switch (errorCode.ErrorCode)
            {
                case ServerError.Code.SignatureMismatchError:
                    // The cast assumes an error carrying this code is a SignatureMismatchError;
                    // any other type would throw InvalidCastException out of HandleError.
                    HandleSignatureMismatch((SignatureMismatchError)errorCode);
                    break;
                case ServerError.Code.VolumeLayerCreationFailed:
                case ServerError.Code.VssFailure:
                case ServerError.Code.VssSnapshotValidationFailed:
                    // A false result means ValidateVss already logged and cancelled, or met a quit
                    // event, so returning skips the failure marks. A snapshot that validates falls
                    // through to the generic failure path.
                    if (!ValidateVss())
                        return;
                    break;
                case ServerError.Code.CannotAccessEncryptedFile:
                    HandleEncryptedFileErrors();
                    return;
                case ServerError.Code.UploadAborted:
                    desktopService.CancelTransferAndConnect();
                    return;
                default:
                    eventLogger.Log(EventLogEntryType.Warning, EventCodes.MajorCode.FAILED_TO_UPLOAD,
                                    EventCodes.MinorCode.NONE,
                                    errorCode.ToString());
                    break;
            }
            // The failure mark comes before FailUpload, which adds the light-scan mark and then
            // cancels and reconnects.
            container.MarkFailure();
            FailUpload(errorCode);
        }

        private void FailUpload(ServerError errorCode)
        {
            logger.ErrorFormat("Upload failed with {0}, marking light scan and retrying", errorCode);
            container.MarkLightScan();
            desktopService.CancelTransferAndConnect();
        }

        private void HandleSignatureMismatch(SignatureMismatchError error)
        {
            string[] mismatchPaths = GetMismatchPaths(error);
            // If HasMoreMismatches is set, a full scan is marked and the PstLore state cleared,
            // instead of resetting signatures path by path. In both branches the listed paths are
            // then added to the signature map's blacklist.
            if (error.HasMoreMismatches)
            {
                MarkFullScan();
            }
            else
            {
                InsertSignatureMismatchHints(mismatchPaths);
            }
            T.Self.GetSignatureMap().AddToBlackList(mismatchPaths);
        }

        private void MarkFullScan()
        {
            container.MarkFullScan();
            T.Self.GetPstLore().Clear();
        }

        private string[] GetMismatchPaths(SignatureMismatchError error)
        {
            // Keeps the order and any duplicates of error.Mismatches; an empty list gives an empty
            // array.
            var result = new List<string>();
            foreach (var mismatch in error.Mismatches)
            {
                result.Add(mismatch.Path);
            }

            return result.ToArray();
        }

        private void InsertSignatureMismatchHints(string[] mismatchPaths)
        {
            logger.InfoFormat("InsertSignatureMismatchHints: {0}", string.Join(", ", mismatchPaths));
            ResetSignatureForPaths(mismatchPaths);
        }

        private bool ValidateVss()
        {
            try
            {
                // Only VssWrapperException and QuitEventException are turned into false; any other
                // exception thrown by Validate propagates out of HandleError.
                T.Self.GetVssSnapshot().Validate(null);
            }
            catch (VssWrapperException e)
            {
                // The reconnect delay is read from the vssFailureIntervalMs configuration key at
                // the time of the failure.
                HandleFailure(e, Interval("vssFailureIntervalMs"));
                return false;
            }
            catch (QuitEventException)
            {
                logger.Info("Caught quit event, doing nothing");
                return false;
            }
            return true;
        }

        private void HandleFailure(DesktopServiceException ex, int interval)
        {
            // The event is logged with the exception's own major and minor codes, not
            // FAILED_TO_UPLOAD.
            eventLogger.Log(EventLogEntryType.Warning, ex.Major, ex.Minor, ex.Message);
            desktopService.CancelTransferAndConnect(interval);
        }

        private void HandleEncryptedFileErrors()
        {
            var catalog = T.Self.GetManifestCatalog();
            var manifest = catalog.UploadManifest;
            
            var mismatchPaths = new List<string>();
            // Collects the path of each upload-manifest node that EfsUtils reports as encrypted.
            // The method resets their signatures, logs a warning and cancels; it sets no failure
            // or scan mark on the container.
            foreach (var node in manifest)
            {
                if (EfsUtils.IsEncryptedFile(node))
                    mismatchPaths.Add(node.Path);
            }
            logger.TraceFormat("HandleEncryptedFileErrors: {0}", string.Join(", ", mismatchPaths.ToArray()));
            ResetSignatureForPaths(mismatchPaths);
            T.Self.GetEventLogger().Log(EventLogEntryType.Warning, EventCodes.MajorCode.FAILED_TO_UPLOAD,
                                EventCodes.MinorCode.NONE,
                                ServerError.Code.CannotAccessEncryptedFile.ToString());
            T.Self.GetDesktopService().CancelTransferAndConnect();
        }

        private void ResetSignatureForPaths(IEnumerable<string> paths)
        {
            // Used by both the mismatch hints and the encrypted-file path: queues the paths in the
            // modification mailbox with a null second argument, then clears their last-uploaded
            // record in PstLore.
            T.Self.GetModificationMailbox().Add(paths, null);
            T.Self.GetPstLore().ClearLastUploaded(paths);
        }

        private int Interval(string keyName)
        {
            return T.Self.GetConfiguration().GetConfigInt(keyName);
        }
    }
}
