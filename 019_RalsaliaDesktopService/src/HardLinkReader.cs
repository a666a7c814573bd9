/*
 * Per-node step run over manifest file entries. Every file's size is added to the progress byte
 * count. Files whose data signature equals the empty signature are handed to the hard link steward
 * after an EFS policy check. Any failure in that step is logged, the path is validated against the
 * VSS snapshot and recorded as a file foul, and processing continues with the next node.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Manifest; 
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Agent;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Resources;

namespace Ralsalia.Desktop.Service
{
    public class HardLinkReader
    {
        #region Fields

        private readonly ILogger logger = LogFactory.GetLogger(typeof(HardLinkReader));
        private readonly IEventLogger eventLogger = T.Self.GetEventLogger();

        /// <summary>
        /// Receives each empty-signature file for hard link processing.
        /// </summary>
        private IHardLinkSteward hardLinkSteward;
        private IVssSnapshot vssSnapshot;
        private IProgressToken progressToken;
        #endregion

        #region Public Methods

        public HardLinkReader(IHardLinkSteward hardLinkSteward)
        {
            this.hardLinkSteward = hardLinkSteward;
            vssSnapshot = T.Self.GetVssSnapshot();
            progressToken = T.Self.GetMarquee().ProgressToken; 
        }

        public void PopulateNode(ManifestNode node)
        {
            if (node.Type != EntryType.File)
            {
                return;
            }

            var fileEntry = (FileEntry)node;
            // Counted before the signature check, so every file node adds its size, whether or not
            // it reaches the steward.
            progressToken.ByteCount += (ulong) fileEntry.Size;
            // Files with a real data signature return here. Only empty-signature entries go on to
            // hard link processing.
            if (!fileEntry.DataSignature.Equals(Signature.EmptySignature))
            {
                return;
            }
            SafeReadHardLink(fileEntry);
        }


        #endregion

        #region Private Methods
        private void SafeReadHardLink(FileEntry fileEntry)
        {
            try
            {
                CheckEfsPolicy(fileEntry);
                hardLinkSteward.ProcessFile(fileEntry);
            }
            catch (Exception e)
            {
                logger.WarnFormat(
                    "Failed to read hard link {0} Message: {1}",
                    fileEntry.Path, e.Message); 
                vssSnapshot.Validate(fileEntry.Path);
                T.Self.GetFoulSnitch().RememberFileFoul(fileEntry.Path, e);
            }
        }

        private void CheckEfsPolicy(FileEntry fileEntry)
        {
            // Throws only when EFS protection is off in the container policy and the node is
            // encrypted. Otherwise the file passes through.
            if (!T.Self.GetContainer().Policy.Configuration.ProtectEfsFiles &&
                EfsUtils.IsEncryptedNode(fileEntry))
            {
                string brief = GetMessage(DesktopMessageCode.MULTIPLE_FILE_ERRORS_DETAILS);
                string massage = GetMessage(DesktopMessageCode.MULTIPLE_FILE_ERRORS_SKIPPING_EFS);
                throw new EFSFileException(brief, new Exception(massage));
            }
        }

        private string GetMessage(DesktopMessageCode code)
        {
            return EventCode.GetDesktopMessage((long)code);
        }

        #endregion
    }
}
