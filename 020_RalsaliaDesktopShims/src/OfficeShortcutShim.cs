/*
 * Deletes leftover Outlook 2007 shortcuts when a commit brings in an image that has an Outlook
 * 2010 launcher. OnPreCommit first resets the per-call state and then runs a fixed sequence. It
 * stops unless the operation is a migration or image download with a change-set image. It then
 * scans the new image manifest, which sets the Outlook 2010 flag and collects the image's .lnk
 * paths. Next it collects the .lnk paths in the new local manifest that the image does not supply.
 * Each of those whose target resolves to an Outlook 2007 launcher is queued for deletion after
 * boot through the pivot drafter.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class OfficeShortcutShim : IOnPreCommit
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(OfficeShortcutShim));

        private CommitParameters parameters;
        private IPivotDrafter pivotDrafter;
        private IPathTranslator pathTranslator;
        private HashSet<string> biShortcuts;
        private HashSet<string> candidates;
        private bool hasOutlook2010;

        public void OnPreCommit(Service.CommitParameters commitParameters)
        {
            try
            {
                // Initialize must run before Go because Go reads every field it sets, and it
                // clears the sets and flag left from any earlier call.
                Initialize(commitParameters);
                Go();
            }
            catch (Exception e)
            {
                // Every failure is logged as a warning and swallowed, so this shim can never abort
                // the commit; at worst some shortcuts stay in place.
                logger.WarnFormat("OnPreCommit failed with error: {0}", e.ToString());
            }
        }

        private void Initialize(CommitParameters parameters)
        {
            this.parameters = parameters;
            // Both sets ignore case, so "A.LNK" and "a.lnk" count as the same path when the two
            // manifests are compared.
            this.biShortcuts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.hasOutlook2010 = false;
            this.pivotDrafter = parameters.PivotDrafter;
            this.pathTranslator = parameters.FuturePathTranslator;
        }

        private void Go()
        {
            if (!IsRelevantOperation())
            {
                logger.DebugFormat("Irrelevant operation {0}, doing nothing.", parameters.Operation);
                return;
            }

            ProcessNewImageManifest();
            if (!hasOutlook2010)
            {
                logger.DebugFormat("No Outlook 2010 app launcher found in new BI, doing nothing.");
                return;
            }
            ProcessNewLocalManifest();
            foreach (var shortcut in candidates)
            {
                if (PointsToOutlook2007(shortcut))
                {
                    pivotDrafter.DeleteAfterBoot(shortcut);
                }
            }
        }

        private bool IsRelevantOperation()
        {
            if (parameters.Operation != CommitOperation.Migration && parameters.Operation != CommitOperation.DownloadImage)
            {
                return false;
            }
            // A migration or download that carries no change-set image is treated as irrelevant.
            return parameters.ManifestCatalog.ImageIngredients.ChangeSetImage != null;
        }

        private void ProcessNewImageManifest()
        {
            foreach (var node in parameters.ManifestCatalog.ImageIngredients.NewImage.Manifest)
            {
                if (T.Self.IsOutlook2010AppLauncher(node.Path))
                {
                    hasOutlook2010 = true;
                }
                else if (HasShortcutExtension(node))
                {
                    biShortcuts.Add(node.Path);
                }
            }
        }

        private void ProcessNewLocalManifest()
        {
            foreach (var node in parameters.ManifestCatalog.NewLocalManifest)
            {
                // A shortcut counts as a candidate only if it is in the new local manifest and the
                // new image does not supply it.
                if (HasShortcutExtension(node) && !biShortcuts.Contains(node.Path))
                {
                    candidates.Add(node.Path);
                }
            }
        }

        private bool HasShortcutExtension(ManifestNode node)
        {
            var extension = PathUtils.Extension(node.Path);
            if (extension == null)
            {
                return false;
            }

            // The extension is compared with "lnk" without a dot and ignoring case; a path with no
            // extension is never treated as a shortcut.
            return extension.Equals("lnk", StringComparison.OrdinalIgnoreCase);
        }

        private bool PointsToOutlook2007(string shortcutPath)
        {
            // The manifest path is mapped through the future path translator before the shortcut
            // file is read; a null target is treated as not Outlook 2007, so the shortcut is kept.
            var translatedPath = pathTranslator.TranslatePath(shortcutPath);
            var targetPath = T.Self.GetShortcutTargetPath(translatedPath);
            if (targetPath == null)
            {
                return false;
            }

            if (T.Self.IsOutlook2007AppLauncher(targetPath))
            {
                logger.TraceFormat("Shortcut {0} point to {1}, looks like Outlook 2007 launcher, depositing delete.", shortcutPath, targetPath);
                return true;
            }

            logger.TraceFormat("Shortcut {0} point to {1}, doesn't look like Outlook 2007 launcher, not deleting.", shortcutPath, targetPath);
            return false;
        }
    }
}
