/*
 * Keeps events that could not be sent as XML files in the unsent-events folder and later replays
 * them through a gofer. Saving serializes each event to its own file; sending enumerates the
 * folder, deserializes each file, reports it and deletes the file only after the report returns.
 * Both public entry points log failures at trace level and never throw. A failure on one file is
 * skipped so the remaining files are still tried, except a connection failure, which ends the
 * whole pass.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public class UnsentEventsRepository
    {
        private const string UnsentEventsPattern = "*.xml";

        private readonly ILogger logger = LogFactory.GetLogger(typeof(UnsentEventsRepository));

        private IPathLore pathLore = T.Self.GetPathLore();

        private IGofer gofer = T.Self.CreateGofer();

        public void SaveUnsentEvent(SingleEvent unsentEvent)
        {
            try
            {
                 UnsafeSaveUnsentEvent(unsentEvent);
            }
            catch(System.Exception e)
            {
                logger.TraceFormat("SaveUnsentEvent: failed to save event. Error: {0}", e.Message);
            }
        }

        public void UnsafeSaveUnsentEvent(SingleEvent unsentEvent)
        {
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();

            // The folder is created before serializing, so saving works even when the folder does
            // not exist yet.
            fileSystem.CreateDirectory(pathLore.GetPath(SpecialPath.UnsentEventsPath));

            string fileFullPath = BuildUnsentEventFileName(unsentEvent);

            // Each event gets a new file; earlier saves are never overwritten or merged.
            T.Self.XmlSerializeObject(unsentEvent,fileFullPath);

            logger.DebugFormat("UnsafeSaveUnsentEvent: saving event to {0}",fileFullPath);
        }

        private string BuildUnsentEventFileName(SingleEvent singleEvent)
        {
            string saveFolder = pathLore.GetPath(SpecialPath.UnsentEventsPath);
            string xmlExtension = ".xml";

            // Named by event ticks plus a unique suffix, so two events with the same timestamp
            // get separate files.
            return PathUtils.FullPath(saveFolder,singleEvent.EventDateTime.Ticks+"_"+System.Guid.NewGuid().ToString("N")+xmlExtension);
        }

        public void SendSavedEvents()
        {
            try
            {
                UnsafeSendSavedEvents();
            }
            catch(System.Exception e)
            {
                logger.TraceFormat("SendSavedEvents: exception caught while attempting to send saved events. Error: {0}", e.Message);
            }
        }

        private void UnsafeSendSavedEvents()
        {
            // The pattern can also match folders, which HandleSingleEntry skips.
            IEnumerable<Win32Defs.FileSystemEntryInfo> enumerable = T.Self.GetDirectoryEnumerable(pathLore.GetPath(SpecialPath.UnsentEventsPath), UnsentEventsPattern);

            foreach(Win32Defs.FileSystemEntryInfo entryInfo in enumerable)
            {
                SafeHandleSingleEntry(entryInfo);
            }
        }

        private void SafeHandleSingleEntry(Win32Defs.FileSystemEntryInfo fileSystemEntryInfo)
        {
            try
            {
                HandleSingleEntry(fileSystemEntryInfo);
            }
            catch(GoferException e)
            {
                // A connection failure is rethrown and ends the pass, and SendSavedEvents then
                // catches it; other gofer errors are dropped silently and leave the file for the
                // next pass.
                if (e.Status.ErrorCode == ServerError.Code.ConnectFailure)
                {
                    throw;
                }
            }
            catch(System.Exception e)
            {
                logger.TraceFormat("SafeHandleSingleEntry: general exception caught. Try the next saved event. Error: {0}", e.Message);
            }
        }

        private void HandleSingleEntry(Win32Defs.FileSystemEntryInfo fileSystemEntryInfo)
        {
            if (FileInformation.IsDirectory(fileSystemEntryInfo))
            {
                return;
            }

            HandleSingleFileEntry(fileSystemEntryInfo);
        }

        private void HandleSingleFileEntry(Win32Defs.FileSystemEntryInfo fileSystemEntryInfo)
        {
            string fileFullPath = PathUtils.FullPath(pathLore.GetPath(SpecialPath.UnsentEventsPath), fileSystemEntryInfo.cFileName);
            // A file that fails to deserialize stays in the folder and is tried again on every
            // pass.
            SingleEvent singleEvent = T.Self.XmlDeserializeObject<SingleEvent>(fileFullPath);

            logger.TraceFormat("Sending saved event: short desc={0}, long desc={1}", singleEvent.ShortDescription,
                               singleEvent.LongDescription);

            gofer.ReportEvent(singleEvent);

            // Deleting only after ReportEvent returns keeps the file when reporting throws, so the
            // event is retried later.
            DeleteFile(fileFullPath);
        }

        private static void DeleteFile(string fullPath)
        {
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();
            fileSystem.DeleteFile(fullPath);
        }
    }
}
