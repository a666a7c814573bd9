/*
 * Walks a streaming manifest and purges local files that carry the Offline attribute, along with
 * their copies in the streaming area. Directory and other non-file entries are skipped. For each
 * file entry, an offline file is deleted only if its streaming-area copy exists; an offline file
 * with no copy, or one that cannot be deleted, stays in place and its path is posted to the
 * modification mailbox as a hint. After that check, the streaming-area copy is deleted for every
 * file entry, whether the file was offline or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;


namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// This is an awkward name for a class.
    /// However it really does pardon offending files.  Deleting offline files is pretty complicated business.
    /// </summary>
	public class Exonerator
	{
	    public static void PurgeOfflineFiles(IStreamingManifest streamingManifest)
	    {
	        new Exonerator(streamingManifest).Go();
	    }

        /// <summary>
        /// Matches the Win32 INVALID_FILE_ATTRIBUTES value (all bits set), which is what
        /// GetFileAttributes returns when the attributes cannot be read.
        /// </summary>
        private const FileAttributes InvalidFileAttributes = (FileAttributes)(-1);

        readonly ILogger logger = LogFactory.GetLogger(typeof(Exonerator));
        readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        readonly IModificationMailbox modificationMailbox = T.Self.GetModificationMailbox();
        /// <summary>
        /// Maps a manifest path to its counterpart under the StreamingArea prefix; PurgeNode and
        /// FileExistsInStreamingArea both use it.
        /// </summary>
        readonly IPathTranslator streamingPathTranslator = T.Self.CreateSkeletonPathTranslator("StreamingArea\\");
	    private IStreamingManifest streamingManifest;

        private Exonerator(IStreamingManifest streamingManifest) {
	        this.streamingManifest = streamingManifest;
	    }
	    
        void Go()
	    {
            logger.Info("PurgeOfflineFiles");
            foreach (var node in streamingManifest) {
	            PurgeNode(node);
	        }
	    }

        private void PurgeNode(ManifestNode node) {
            if (node.Type != EntryType.File) {
                return;
            }

            var path = node.Path;
            var tempPath = streamingPathTranslator.TranslatePath(path);

            // Must run before the streaming-area copy is deleted on the next line, because
            // DeleteOfflineFile checks whether that copy exists; with the order reversed, every
            // offline file would look absent and would get only a hint.
            DeleteOfflineFile(path);
            win32FileSystem.SafeDeleteFile(tempPath);
        }

        private void DeleteOfflineFile(string path) {
            if (!IsOffline(path)) {
                return;
            }

            if (!FileExistsInStreamingArea(path)) {
                logger.DebugFormat("File {0} is not in streaming area, inserting hint only!", path);
                InsertHint(path);
                return;
            }

            var isDeleted = win32FileSystem.SafeDeleteFile(path);
            if(!isDeleted) {
                logger.DebugFormat("Failed to delete offline file {0}, inserting hint", path);
                InsertHint(path);
            }
	    }

        private void InsertHint(string path) {
            IEnumerable<string> nullChanges = null;
            // Only the path is posted, with a null change list.
            modificationMailbox.Add(new[] {path}, nullChanges);
        }

        private bool IsOffline(string path) {
	        var attrs = win32FileSystem.GetFileAttributes(path);
            if (attrs == InvalidFileAttributes) {
	            // A file that is missing or unreadable counts as not offline, so it is neither
	            // deleted nor given a hint.
	            return false; // File was not found.
	        }
            // True when the Offline bit is set, whatever other attribute bits are present.
            return (attrs & FileAttributes.Offline) != 0;
	    }

        private bool FileExistsInStreamingArea(string path)
        {
            var tempPath = streamingPathTranslator.TranslatePath(path);
            return win32FileSystem.FileExists(tempPath);
        }
	}
}
