/*
 * Runs the service's startup sequence ("ignition") once and records the outcome on the shared
 * container. SafeGo holds off system sleep and registers a boot block for the whole run, then Go
 * announces what the last commit did, performs the startup steps, announces again, optionally
 * queues a reboot and marks startup finished. The startup steps run in a fixed order: catroot2
 * check, waiting for PnP, startup shims through the injector, then post scripts. Progress is
 * published through the marquee, whose step total is set first from the number of startup shims.
 * Commit state flows from the container and from flags in the volatile configuration, which some
 * steps clear once acted on.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using static Ralsalia.Desktop.Common.Win32Defs;
using static Ralsalia.Desktop.T;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.Manifest;
using System.ServiceProcess;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public partial class Ignition
    {
        /// <summary>
        /// Returns at once; the whole sequence runs on a thread made by Self.CreateThread, while
        /// Ignite runs it on the calling thread.
        /// </summary>
        public static void IgniteInBackground()
        {
            Self.CreateThread(Ignite).Start();
        }

        public static void Ignite()
        {
            new Ignition().SafeGo();
        }

        /// <summary>
        /// Whichever way Go ends, the finally block undoes both the sleep prevention and the
        /// "SOFTWARE" boot block taken here.
        /// </summary>
        void SafeGo()
        {
            try
            {
                Self.PreventSystemSleep("preventSleepOnIgnition");
                Self.RegisterBootBlock("SOFTWARE");
                Go();
            }
            catch (QuitEventException)
            {
                // A quit event ends ignition quietly, but MarkAsFinished in Go is skipped, so the
                // container is not told that startup finished.
                logger.InfoFormat("Caught quit event");
            }
            catch (Exception e)
            {
                // Any other failure, including a ShimException rethrown by the injector for a
                // failing startup shim, ends in MalfunctionExit.
                Self.MalfunctionExit(e.ToString());
            }
            finally
            {
                Self.AllowSystemSleep();
                Self.UnregisterBootBlock("SOFTWARE");
            }
        }

        /// <summary>
        /// Both announcements come before the reboot request, and MarkAsFinished still runs after a
        /// reboot is queued.
        /// </summary>
        void Go()
        {
            AnnounceIgnitionStartIfNeeded();

            bool needBoot;
            PerformStartupActions(out needBoot);

            AnnounceIgnitionEndIfNeeded();            

            if (needBoot)
            {
                RequestBoot();
            }

            MarkAsFinished();
        }

        void AnnounceIgnitionEndIfNeeded()
        {
            if (!container.ShouldCommitBaseImage)
                return;

            if (ContainerLore.InMidstOfMigration(container))
                return;

            Announce(Announcement.BaseImageWasUpdated);
        }

        /// <summary>
        /// Makes the three AdvanceIgnitionStep calls of this class (catroot2, PnP, post scripts);
        /// each startup shim adds one more step inside the injector, which matches the total set by
        /// UpdateTotalIgnitionSteps.
        /// </summary>
        void PerformStartupActions(out bool needBoot)
        {
            UpdateTotalIgnitionSteps();
            // RebuildCatRoot2 as written always leaves needBoot false, so the early return is
            // taken only if that changes; the later needBoot comes from the startup shims.
            RebuildCatRoot2(out needBoot);
            if (needBoot)
            {
                ClearIgnitionStep();
                return;
            }

            WaitForPnpRelaxation();

            InjectStartup(out needBoot);

            RunPostScripts();

            ClearIgnitionStep();
        }

        void ClearIgnitionStep()
        {
            // Resets the description and progress token so the marquee no longer shows the last
            // step once all steps are done or skipped.
            marquee.CurrentIgnitionStepDescriptionResourceKey = "";
            marquee.CurrentIgnitionStepDescriptionFormatParameters = new object[] {};
            marquee.SetIgnitionProgressToken(null);
        }

        void UpdateTotalIgnitionSteps()
        {
            int injectedShims = Self.GetInjector().StartupShimCount;
            // Three fixed steps plus one per class with a startup method; for example, two such
            // shims give a total of five.
            marquee.TotalNumberOfIgnitionSteps = 3 + injectedShims;
        }

        void AnnounceIgnitionStartIfNeeded()
        {
            // A restore-user-data commit takes precedence: its announcement is made and the
            // base-image cases are not looked at.
            if (container.ShouldCommitRestoreUserData)
            {
                Announce(Announcement.RestoreUserDataCompleted);

                return;
            }

            if (!container.ShouldCommitBaseImage)
                return;

            // During migration the announcement tells provisioning apart from plain migration;
            // otherwise a network-component update picks the driver-specific variant.
            if (ContainerLore.InMidstOfMigration(container))
                Announce(IsProvisioning()
                    ? Announcement.ProvisioningCompleted
                    : Announcement.MigrationCompleted);
            else if (container.HasNetworkComponentUpdate)
                Announce(Announcement.BaseImageWasUpdatedWithNetworkDriverUpdate);
            else
                Announce(Announcement.BaseImageWasUpdated);
        }

        bool IsProvisioning()
        {
            return ContainerLore.InMidstOfProvisioning(container);
        }

        void Announce(Announcement announcement)
        {
            container.AnnouncePersistently(announcement, "");
        }

        /// <summary>
        /// Advances the marquee counter and shows the step's enum name as its resource key, with no
        /// format parameters.
        /// </summary>
        void AdvanceIgnitionStep(IgnitionStep action)
        {
            marquee.AdvanceIgnitionStep();
            marquee.CurrentIgnitionStepDescriptionResourceKey = action.ToString();
            marquee.CurrentIgnitionStepDescriptionFormatParameters = new object[] {};
        }

        /// <summary>
        /// The rebuild repairs the catalog store in place, so no boot is asked for.
        /// </summary>
        void RebuildCatRoot2(out bool needBoot)
        {
            AdvanceIgnitionStep(IgnitionStep.RebuildCatroot2);
            needBoot = false;
            if (!IsCatroot2RebuildNeeded())
                return;

            // The CheckCatroot flag is cleared before the rebuild runs, so a rebuild that throws
            // will not be triggered by this flag on a later ignition.
            ClearCheckCatroot();
            Self.RebuildCatRoot2();
        }

        void WaitForPnpRelaxation()
        {
            AdvanceIgnitionStep(IgnitionStep.WaitForPnp);
            Self.WaitForPnpRelaxation();
        }

        bool IsCatroot2RebuildNeeded()
        {
            // Three gates must all pass: the rebuild is enabled in configuration, the machine is
            // not PosReady2009, and the volatile CheckCatroot flag is set.
            if (!RebuildCatRoot2Enabled())
            {
                logger.TraceFormat("Rebuilding CatRoot2 is disabled");
                return false;
            }

            if (Self.IsPosReady2009())
            {
                logger.DebugFormat("Not Rebuilding CatRoot2 on PosReady2009 machine");
                return false;
            }

            if (!NeedToCheckCatroot())
            {
                logger.TraceFormat("Rebuilding CatRoot2 is not needed");
                return false;
            }

            return true;
        }

        bool NeedToCheckCatroot()
        {
            // A missing CheckCatroot value counts as false, so no rebuild happens unless something
            // has set the flag.
            return volatileConfiguration.GetBoolValue("CheckCatroot", false);
        }

        void ClearCheckCatroot()
        {
            volatileConfiguration.SetBoolValue("CheckCatroot", false);
        }

        TimeSpan Timeout(string configurationKey)
        {
            int secondsTimeout = config.GetConfigInt(configurationKey);
            // Converts a whole number of seconds from configuration to a TimeSpan; for example,
            // 600 gives ten minutes.
            return new TimeSpan(secondsTimeout * TimeSpan.TicksPerSecond);
        }

        bool RebuildCatRoot2Enabled()
        {
            return config.GetConfigBool("rebuildCatroot2Enabled");
        }

        void InjectStartup(out bool needBoot)
        {
            logger.InfoFormat("Calling startup shims");
            // Each startup shim gets this instance's report and can ask for a reboot through it;
            // failures in a shim propagate up to SafeGo.
            Self.GetInjector().OnStartup(startupReport);

            needBoot = startupReport.ShouldReboot();
        }

        void RunPostScripts()
        {
            AdvanceIgnitionStep(IgnitionStep.PostScripts);

            // The commit script runs whenever a commit operation is pending, even when no base
            // image is being committed.
            RunCommitScriptIfNeeded();

            if (!container.ShouldCommitBaseImage)
                return;

            if (ContainerLore.InMidstOfMigration(container))
            {
                logger.InfoFormat("Running post migration script");
                RunMigrationOperationScripts();
            }
            else
            {
                logger.InfoFormat("Running post Changeset update script");
                // Outside migration, the base-image update script runs, followed by the app-layer
                // scripts if their flag is set.
                RunLegacyPostBiAndLayersScripts(EventCodes.MajorCode.POST_BI_UPDATE_SCRIPT, "biUpdateScriptPath", "post_bi_update.bat");
            }
        }

        void RunMigrationOperationScripts()
        {
            EventCodes.MajorCode majorCode;
            if (IsProvisioning())
            {
                RunPostProvisioningScript();
                majorCode = EventCodes.MajorCode.POST_PROVISIONING_SCRIPT;
            }
            else
            {
                RunPostMigrationScript();
                majorCode = EventCodes.MajorCode.POST_MIGRATION_SCRIPT;
            }

            // After migration or provisioning, the app-layer scripts also run if flagged.
            RunPostAppLayersScriptsIfNeeded(majorCode);
        }

        void RunPostMigrationScript()
        {
            RunLegacyOrModernScript("RunPostMigration", EventCodes.MajorCode.POST_MIGRATION_SCRIPT, "migrationScriptPath", "post_migration.bat");
        }

        void RunPostProvisioningScript()
        {
            RunLegacyOrModernScript("RunPostMigration", EventCodes.MajorCode.POST_PROVISIONING_SCRIPT, "provisioningScriptPath", "post_migration.bat");
        }

        void RunLegacyOrModernScript(string runValueName, EventCodes.MajorCode majorCode, string pathKey, string legacyScriptName)
        {
            // A legacy script in customactions wins; when one exists, the configured script is not
            // run at all.
            if (RunLegacyScriptIfExists(runValueName, majorCode, legacyScriptName))
            {
                logger.DebugFormat("Ran legacy post script, not running modern script.");
                return;
            }

            // This configured path is resolved by RunPostScript under the common application data
            // folder.
            string path = config.GetConfigString(pathKey);
            RunPostScript(runValueName, majorCode, path);
        }

        void RunLegacyPostBiAndLayersScripts(EventCodes.MajorCode majorCode, string pathKey, string legacyScriptName)
        {
            RunLegacyOrModernScript("RunPostBI", majorCode, pathKey, legacyScriptName);
            RunPostAppLayersScriptsIfNeeded(majorCode);
        }

        void RunPostAppLayersScriptsIfNeeded(EventCodes.MajorCode majorCode)
        {
            // The flag is deleted only after the scripts return, so an exception from a script
            // leaves it set.
            if (!ShouldRun("RunPostAppLayer")) return;
            RunPostAppLayersScripts(majorCode);
            ClearShouldRun("RunPostAppLayer");
        }

        bool RunLegacyScriptIfExists(string shouldRunKey, EventCodes.MajorCode majorCode, string legacyScriptName)
        {
            // Legacy scripts are looked up in the customactions folder under the program
            // directory.
            string absolutePath = PathUtils.FullPath(pathLore.GetPath(SpecialPath.ProgramDir), "customactions", legacyScriptName);
            if (win32FileSystem.FileExists(absolutePath))
            {
                RunPostScript(shouldRunKey, majorCode, absolutePath);
                return true;
            }

            return false;
        }

        void RunPostAppLayersScripts(EventCodes.MajorCode majorCode)
        {
            string miragePath = Self.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string absoluteLayersPath = PathUtils.FullPath(miragePath, "Ralsalia\\Mirage Service");
            var layers =
                Self.GetDirectoryEnumerable(absoluteLayersPath, config.GetConfigString("postLayerScriptsSuffix"));

            foreach (FileSystemEntryInfo layer in layers)
            {
                // Each name is passed relative to the common application data folder, which
                // RunPostScript adds back, and with no should-run key.
                RunPostScript(null, majorCode, PathUtils.FullPath("Ralsalia\\Mirage Service", layer.cFileName));
            }
        }

        void RunPostScript(string shouldRunKey, EventCodes.MajorCode majorCode, string path)
        {
            string miragePath = Self.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string absolutePath = PathUtils.FullPath(miragePath, path);

            // A script that does not exist is skipped without logging.
            if (win32FileSystem.FileExists(absolutePath))
            {
                Self.ShellExecuteTillQuit(shouldRunKey, majorCode, absolutePath, "", Timeout("postScriptTimeoutInSeconds"), true);
            }
        }

        bool ShouldRun(string shouldRunKey)
        {
            return volatileConfiguration.GetBoolValue(shouldRunKey, false);
        }

        void ClearShouldRun(string shouldRunKey)
        {
            // Deletes the value rather than writing false; ShouldRun reads a missing value as
            // false either way.
            volatileConfiguration.DeleteValue(shouldRunKey);
        }

        void RunCommitScriptIfNeeded()
        {
            var nextCommitOperation = container.NextCommitOperation;
            // No pending commit operation means no commit script, driver-library scripts or
            // re-encryption.
            if (nextCommitOperation == null) return;

            RunCommitScript((CommitOperation) nextCommitOperation);

            // The manifest is read after the commit script ran; on failure it is null and that
            // null is still handed on to re-encryption.
            IStreamingManifest localManifest = SafeReadLocalManifest();

            SafeRunDriverLibraryScripts(nextCommitOperation);
            
            // Failures in the driver-library scripts and in re-encryption are only logged, while a
            // failing commit script propagates out of this method.
            SafeReencryptDirectoriesForVista(localManifest);
        }

        IStreamingManifest SafeReadLocalManifest()
        {
            try
            {
                return Self.ReadManifest(pathLore.GetPath(SpecialPath.LocalManifestPath));
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to read local manifest: {0}", e.Message);
                return null;
            }
        }

        void SafeRunDriverLibraryScripts(CommitOperation? nextCommitOperation)
        {
            try
            {
                // The caller checked the value against null, so reading Value here does not throw
                // on that path.
                Self.RunScriptsInDriverLibrary(nextCommitOperation.Value.ToString(),
                     "*_mirage_post_commit.bat", EventCodes.MajorCode.POST_COMMIT_SCRIPT);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to run scripts in driver library, error: {0}", e);
            }
        }

        void SafeReencryptDirectoriesForVista(IStreamingManifest localManifest)
        {
            try
            {
                Self.ReEncryptDirectoriesForVista(localManifest);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to re-encrypt dirs for Vista, error: {0}", e);
            }
        }

        void RunCommitScript(CommitOperation nextCommitOperation)
        {
            eventLogger.LogOperationProgress(EventLogEntryType.SuccessAudit, EventCodes.MinorCode.CLIENT_PROGRESS_RUNNING_SCRIPTS, "UTC Time: " + Self.UtcNow());

            string absolutePath = PathUtils.FullPath(pathLore.GetPath(SpecialPath.ProgramDir), config.GetConfigString("commitScriptPath"));
            // The operation name is set as an environment variable before the script starts.
            Self.SetEnvironmentVariable("MIRAGE_COMMIT_OPERATION", nextCommitOperation.ToString());
            Self.ShellExecuteTillQuit("RunPostCommitScript", EventCodes.MajorCode.POST_COMMIT_SCRIPT, absolutePath, "", Timeout("postScriptTimeoutInSeconds"), true);
        }

        void RequestBoot()
        {
            logger.InfoFormat("Startup process needs a reboot");
            LogEvent(EventLogEntryType.Information, EventCodes.MajorCode.REBOOT_REQUIRED_ON_STARTUP);

            // Only queues a reboot on the desktop service; the sequence keeps going to
            // MarkAsFinished.
            Self.GetDesktopService().EnqueueRebootMachine();
        }

        void MarkAsFinished()
        {
            logger.InfoFormat("Finished startup operations");
            container.FinishedStartup();
        }

        void LogEvent(EventLogEntryType level, EventCodes.MajorCode majorCode)
        {
            eventLogger.Log(level, majorCode, EventCodes.MinorCode.NONE, "");
        }

        readonly ILogger logger = LogFactory.GetLogger(typeof(Ignition));

        /// <summary>
        /// Collaborators are fetched once per Ignition instance, so each run gets its own startup
        /// report.
        /// </summary>
        IContainer container = Self.GetContainer();
        IStartupReport startupReport = Self.CreateStartupReport();
        IEventLogger eventLogger = Self.GetEventLogger();
        IConfiguration config = Self.GetConfiguration();
        IVolatileConfiguration volatileConfiguration = Self.GetVolatileConfiguration();
        IMarquee marquee = Self.GetMarquee();
        IWin32FileSystem win32FileSystem = Self.GetWin32FileSystem();
        IPathLore pathLore = Self.GetPathLore();
    }
}
