/*
 * Runs the pre-commit step for a pending system by mounting registry hive files kept in the
 * scratchpad directory and passing their keys to the injector. Go picks one of two paths.
 * RestoreUserData mounts only the current system and software hives and calls OnRestoreUserData.
 * Any other operation also mounts whichever original, new, old and changeset hives its operation
 * and manifest catalog call for, then calls OnPreCommit. After that normal path, the collected
 * hints go to the modification mailbox, and a report with errors becomes a
 * PreCommitValidationException. Each Go call builds a fresh instance, since preCommitReplacer and
 * hintsNeeded hold per-run state.
 */
using Ralsalia.Common;
using static Ralsalia.Desktop.T;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Common;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public class PreCommitHook
    {
        private string origSystemHivePath;
        private string origSoftwareHivePath;
        private string newBiSystemHivePath;
        private string oldBiSystemHivePath;
        private string newBiSoftwareHivePath;
        private string changesetSystemHivePath;
        private string changesetSoftwareHivePath;
        /// <summary>
        /// Created only by GoNormal, and AddHints appends to it, so AddHints depends on GoNormal
        /// having run first on this instance.
        /// </summary>
        private List<string> hintsNeeded;
        /// <summary>
        /// Wraps the caller's pivot drafter. It is handed to the injector inside CommitParameters
        /// and read afterwards for the hints it recorded.
        /// </summary>
        private IPreCommitReplacer preCommitReplacer;

        private IBeeKeeper beeKeeper = Self.CreateBeeKeeper();
        private IInjector injector = Self.GetInjector();

        /// <summary>
        /// All hive paths are fixed at construction from the scratchpad directory. Each mount name
        /// used later pairs with one of them, such as MirageOldSystem with the system.Orig file.
        /// </summary>
        private PreCommitHook()
        {
            origSystemHivePath = OrigHivePath("system");
            origSoftwareHivePath = OrigHivePath("software");
            newBiSystemHivePath = HivePath("system.New");
            oldBiSystemHivePath = HivePath("system.Old");
            changesetSystemHivePath = HivePath("system.Changeset");
            changesetSoftwareHivePath = HivePath("software.Changeset");
            newBiSoftwareHivePath = HivePath("software.New");
        }

        /// <summary>
        /// For example, hiveName "system" yields the scratchpad file named "system.Orig".
        /// </summary>
        private string OrigHivePath(string hiveName)
        {
            return HivePath(hiveName + ".Orig");
        }

        private string HivePath(string hiveName)
        {
            // The scratchpad directory is looked up again on every call, so each path uses the
            // value current when it is built.
            string suspendedRootPath = Self.GetPathLore().GetPath(SpecialPath.ScratchpadPath);

            return PathUtils.FullPath(suspendedRootPath, hiveName);
        }

        /// <summary>
        /// Every operation except SetDriverLibrary counts as an image operation. For
        /// SetDriverLibrary none of the optional hives are loaded and all their keys are null.
        /// </summary>
        private bool IsImageOperation(CommitOperation operation)
        {
            return operation != CommitOperation.SetDriverLibrary;
        }

        /// <summary>
        /// Returns null when not needed. A using statement accepts a null resource and skips
        /// disposal, which lets GoNormal nest these calls unconditionally.
        /// </summary>
        private ILoadedHive LoadOrigSystemHiveIfNeeded(CommitOperation operation)
        {
            if (IsImageOperation(operation))
            {
                return Self.CreateLoadedHive("MirageOldSystem", origSystemHivePath);
            }

            return null;
        }

        private ILoadedHive LoadOrigSoftwareHiveIfNeeded(CommitOperation operation)
        {
            if (IsImageOperation(operation))
            {
                return Self.CreateLoadedHive("MirageOldSoftware", origSoftwareHivePath);
            }

            return null;
        }

        private ILoadedHive LoadNewBiSystemHiveIfNeeded(CommitOperation operation)
        {
            if (IsImageOperation(operation))
            {
                return Self.CreateLoadedHive("MirageNewBiSystem", newBiSystemHivePath);
            }

            return null;
        }

        private ILoadedHive LoadChangesetSystemHiveIfNeeded(CommitOperation operation, IManifestCatalog manifestCatalog)
        {
            if (IsChangesetOperation(operation, manifestCatalog))
            {
                return Self.CreateLoadedHive("MirageChangesetSystem", changesetSystemHivePath);
            }

            return null;
        }

        private ILoadedHive LoadChangesetSoftwareHiveIfNeeded(CommitOperation operation, IManifestCatalog manifestCatalog)
        {
            if (IsChangesetOperation(operation, manifestCatalog))
            {
                return Self.CreateLoadedHive("MirageChangesetSoftware", changesetSoftwareHivePath);
            }

            return null;
        }

        private ILoadedHive LoadNewBiSoftwareHiveIfNeeded(CommitOperation operation)
        {
            if (IsImageOperation(operation))
            {
                return Self.CreateLoadedHive("MirageNewBiSoftware", newBiSoftwareHivePath);
            }

            return null;
        }

        private ILoadedHive LoadOldBiSystemHiveIfNeeded(
            CommitOperation operation, IManifestCatalog manifestCatalog)
        {
            if (NeedOldBiSystemHive(operation, manifestCatalog))
            {
                return Self.CreateLoadedHive("MirageOldBiSystem", oldBiSystemHivePath);
            }

            return null;
        }

        /// <summary>
        /// The old hive is needed only when the catalog records a manifest for a previous image.
        /// The &amp;&amp; short-circuits, so for SetDriverLibrary the catalog is not read at all.
        /// </summary>
        private bool NeedOldBiSystemHive(CommitOperation operation, IManifestCatalog manifestCatalog)
        {
            return IsImageOperation(operation) && manifestCatalog.ImageIngredients.PreviousImage.Manifest != null;
        }

        /// <summary>
        /// System hive keys go through beeKeeper.GetDefaultControlSet on the mount name, while
        /// software keys are the bare mount name. Each key helper tests the same condition as its
        /// loader, so a key is non-null only when the matching hive was mounted.
        /// </summary>
        private string OrigSystemHiveKey(CommitOperation operation)
        {
            if (IsImageOperation(operation))
            {
                return beeKeeper.GetDefaultControlSet("MirageOldSystem");
            }

            return null;
        }

        private string OrigSoftwareHiveKey(CommitOperation operation)
        {
            if (IsImageOperation(operation))
            {
                return "MirageOldSoftware";
            }

            return null;
        }

        private string NewBiSofwareHiveKey(CommitOperation operation)
        {
            if (IsImageOperation(operation))
            {
                return "MirageNewBiSoftware";
            }

            return null;
        }

        private string NewBiSystemHiveKey(CommitOperation operation)
        {
            if (IsImageOperation(operation))
            {
                return beeKeeper.GetDefaultControlSet("MirageNewBiSystem");
            }

            return null;
        }

        private string ChangesetSystemHiveKey(CommitOperation operation, IManifestCatalog manifestCatalog)
        {
            if (IsChangesetOperation(operation, manifestCatalog))
            {
                return beeKeeper.GetDefaultControlSet("MirageChangesetSystem");
            }

            return null;
        }

        private string ChangesetSoftwareHiveKey(CommitOperation operation, IManifestCatalog manifestCatalog)
        {
            if (IsChangesetOperation(operation, manifestCatalog))
            {
                return "MirageChangesetSoftware";
            }

            return null;
        }

        /// <summary>
        /// Changeset hives apply to image operations that carry either a changeset image or at
        /// least one changeset layer. With neither, both changeset loaders and keys return null.
        /// </summary>
        private bool IsChangesetOperation(CommitOperation operation, IManifestCatalog manifestCatalog)
        {
            if (!IsImageOperation(operation))
            {
                return false;
            }

            if (manifestCatalog.ImageIngredients.ChangeSetImage != null ||
                manifestCatalog.ImageIngredients.ChangeSetLayers.Length > 0)
            {
                return true;
            }

            return false;
        }

        private string OldBiSystemHiveKey(CommitOperation operation, IManifestCatalog manifestCatalog)
        {
            if (NeedOldBiSystemHive(operation, manifestCatalog))
            {
                return beeKeeper.GetDefaultControlSet("MirageOldBiSystem");
            }

            return null;
        }

        #region Restore User Data

        /// <summary>
        /// Mounts only the current system and software hives. The other hive keys, the report and
        /// the hint list are passed as null, so this path raises no validation exception and
        /// forwards no hints to the mailbox.
        /// </summary>
        private void GoRestoreUserData(IPathTranslator futurePathTranslator, IPivotDrafter pivotDrafter, CommitOperation operation)
        {
            IManifestCatalog manifestCatalog = Self.GetManifestCatalog();

            preCommitReplacer = Self.CreatePreCommitReplacer(pivotDrafter);

            string systemHivePath = HivePath("system");
            string softwareHivePath = HivePath("software");

            using (Self.CreateLoadedHive("MirageSystem", systemHivePath))
            {
                using (Self.CreateLoadedHive("MirageSoftware", softwareHivePath))
                {
                    var commitParameters = new CommitParameters(operation, beeKeeper.GetDefaultControlSet("MirageSystem"), null, "MirageSoftware",
                    null, null, null, null, null, null,
                    manifestCatalog, futurePathTranslator, preCommitReplacer, null, null);


                    injector.OnRestoreUserData(commitParameters);
                }
            }

            // Runs after both hives have been disposed.
            Self.LogScratchpad(operation);
        }

        #endregion

        #region Normal

        private void GoNormal(IPathTranslator futurePathTranslator, IPivotDrafter pivotDrafter, CommitOperation operation)
        {
            IPreCommitReport report = Self.CreatePreCommitReport();
            IManifestCatalog manifestCatalog = Self.GetManifestCatalog();

            preCommitReplacer = Self.CreatePreCommitReplacer(pivotDrafter);

            // The same list object goes into CommitParameters and is later extended by AddHints,
            // so whatever it holds after OnPreCommit reaches the mailbox together with the
            // replacer's hints.
            hintsNeeded = new List<string>();

            string systemHivePath = HivePath("system");
            string softwareHivePath = HivePath("software");

            // Hives are mounted in this nesting order and disposed in reverse as each using block
            // exits. Any of the optional ones may be null.
            using (Self.CreateLoadedHive("MirageSystem", systemHivePath))
            {
                using (LoadOrigSystemHiveIfNeeded(operation))
                {
                    using (Self.CreateLoadedHive("MirageSoftware", softwareHivePath))
                    {
                        using (LoadOrigSoftwareHiveIfNeeded(operation))
                        {
                            using (LoadNewBiSystemHiveIfNeeded(operation))
                            {
                                using (LoadNewBiSoftwareHiveIfNeeded(operation))
                                {
                                    using (LoadOldBiSystemHiveIfNeeded(operation, manifestCatalog))
                                    {
                                        using (LoadChangesetSystemHiveIfNeeded(operation, manifestCatalog))
                                        {
                                            using (LoadChangesetSoftwareHiveIfNeeded(operation, manifestCatalog))
                                            {
                                                // The key helpers are evaluated here, inside the
                                                // innermost using, while every hive they name is
                                                // still mounted.
                                                var commitParameters = new CommitParameters(operation, beeKeeper.GetDefaultControlSet("MirageSystem"),
                                                    OrigSystemHiveKey(operation), "MirageSoftware",
                                                    NewBiSofwareHiveKey(operation), OrigSoftwareHiveKey(operation), NewBiSystemHiveKey(operation),
                                                    OldBiSystemHiveKey(operation, manifestCatalog), ChangesetSystemHiveKey(operation, manifestCatalog),
                                                    ChangesetSoftwareHiveKey(operation, manifestCatalog),
                                                    manifestCatalog, futurePathTranslator,
                                                    preCommitReplacer, report, hintsNeeded);

                                                injector.OnPreCommit(commitParameters);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Reached only if OnPreCommit returns normally. An exception from the injector still
            // disposes every hive but skips logging, hint delivery and the report check.
            FinalizeGoNormal(operation, report);
        }

        /// <summary>
        /// Hints are delivered before the error check. They therefore reach the mailbox even when
        /// the report then causes a PreCommitValidationException that carries the formatted report
        /// text.
        /// </summary>
        private void FinalizeGoNormal(CommitOperation operation, IPreCommitReport report)
        {
            Self.LogScratchpad(operation);

            AddHints();

            if (report.ContainsErrors())
            {
                throw new PreCommitValidationException(EventCodes.MinorCode.FAILED_TO_VALIDATE_PENDING_SYSTEM, report.FormattedReport());
            }
        }

        private void AddHints()
        {
            // The replacer's hints are appended after any entries already in the shared list, and
            // duplicates are kept.
            hintsNeeded.AddRange(preCommitReplacer.HintsNeeded);

            // Remold hints are passed as a separate argument, taken straight from the replacer.
            Self.GetModificationMailbox().Add(hintsNeeded, preCommitReplacer.RemoldHintsNeeded);
        }

        #endregion

        /// <summary>
        /// For example, RestoreUserData takes the user-data path and returns early, while
        /// SetDriverLibrary and every other value go through GoNormal.
        /// </summary>
        public static void Go(IPathTranslator futurePathTranslator, IPivotDrafter pivotDrafter, CommitOperation operation)
        {
            if (operation == CommitOperation.RestoreUserData)
            {
                new PreCommitHook().GoRestoreUserData(futurePathTranslator, pivotDrafter, operation);
                return;
            }

            new PreCommitHook().GoNormal(futurePathTranslator, pivotDrafter, operation);
        }
    }
}
