/*
 * Forwards product lifecycle hooks to customer-configured shim classes by name. Each public hook
 * packs its arguments into an object array and calls Inject with a method-name constant. Inject
 * reads the container policy and, for every configured class name, calls that method through
 * Self.DynamicCall on the assembly named in the policy under the program directory. Startup hooks
 * also advance the marquee's ignition steps, and exceptions thrown by shims are sorted: quit
 * events and ShimException subclasses are rethrown, other shim errors are wrapped as
 * ShimException, and failures to make the call at all are logged and skipped.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using static Ralsalia.Desktop.T;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using System;

namespace Ralsalia.Desktop.Service
{
    public class Injector : IInjector,
        IOnBiRegistryMerge,
        IPrepareAppLayerHive,
        IPrepareBaseLayerHive,
        IOnPreBiRegistryMerge,
        IPrepareLiveAppLayerHive,
        IOnSuperimposeRegistryMerge,
        IOnPrepareUpload,
        IOnStartup,
        IOnPreCommit,
        IOnCancelCommit,
        IOnSnapshotTaken,
        IOnStartUpload,
        IOnRestoreUserData,
        IOnPreLayerRecording,
        IOnPostLayerRecording,
        IOnLayerRegistryDelta
    {
        /// <summary>
        /// These strings are the method names passed to Self.DynamicCall and Self.HasMethod, so
        /// each must match the member name on the configured classes.
        /// </summary>
        public const string InjectBiRegistryMergeMethodName = "OnBiRegistryMerge";
        public const string InjectPreBiRegistryMergeMethodName = "OnPreBiRegistryMerge";
        public const string InjectPrepareAppLayerHiveMethodName = "PrepareAppLayerHive";
        public const string InjectPrepareLiveAppLayerHiveMethodName = "PrepareLiveAppLayerHive";
        public const string InjectPrepareBaseLayerHiveMethodName = "PrepareBaseLayerHive";
        public const string InjectSuperimposeRegistryMergeMethodName = "OnSuperimposeRegistryMerge";
        public const string InjectPrepareUploadMethodName = "OnPrepareUpload";
        public const string InjectStartupMethodName = "OnStartup";
        public const string InjectPreCommitMethodName = "OnPreCommit";
        public const string InjectCancelCommitMethodName = "OnCancelCommit";
        public const string InjectSnapshotTakenMethodName = "OnSnapshotTaken";
        public const string InjectStartUploadMethodName = "OnStartUpload";
        public const string InjectRestoreUserDataMethodName = "OnRestoreUserData";
        public const string InjectPreLayerRecordingMethodName = "OnPreLayerRecording";
        public const string InjectPostLayerRecordingMethodName = "OnPostLayerRecording";
        public const string InjectLayerRegistryDeltaMethodName = "OnLayerRegistryDelta";

        public void OnBiRegistryMerge(string logicalPath,
                                  string loadedOriginal,
                                  string loadedPatch,
                                  string loadedChangeset,
                                  string loadedMerged,
                                  string loadedOld,
                                  IManifestCatalog manifestCatalog)
        {
            // The array keeps the hook's parameter order, which is the order the called method
            // receives.
            object[] parmaeters = { logicalPath, loadedOriginal, loadedPatch, loadedChangeset, loadedMerged, loadedOld, manifestCatalog };
            Self.GetInjector().Inject(InjectBiRegistryMergeMethodName, parmaeters);
        }

        public void PrepareBaseLayerHive(string logicalPath, 
                                LayerSetContext layerSetContext, 
                                string loadedPatch, 
                                ImageIdentifier imageIdentifier, 
                                IManifestCatalog catalog)
        {
            object[] parmaeters = { logicalPath, layerSetContext, loadedPatch, imageIdentifier, catalog };
            Self.GetInjector().Inject(InjectPrepareBaseLayerHiveMethodName, parmaeters);
        }

        public void PrepareAppLayerHive(string logicalPath,
                                   LayerSetContext layerSetContext, 
                                   string loadedPatch, 
                                   ImageIdentifier imageIdentifier, 
                                   IManifestCatalog catalog)
        {
            object[] parmaeters = { logicalPath, layerSetContext, loadedPatch, imageIdentifier, catalog };
            Self.GetInjector().Inject(InjectPrepareAppLayerHiveMethodName, parmaeters);
        }

        public void PrepareLiveAppLayerHive(string logicalPath, string loadedPatch, IManifestCatalog catalog)
        {
            object[] parmaeters = { logicalPath, loadedPatch, catalog };
            Self.GetInjector().Inject(InjectPrepareLiveAppLayerHiveMethodName, parmaeters);
        }

        public void OnSuperimposeRegistryMerge(string logicalPath,
                                   LayerSetContext layerSetContext,
                                   string loadedPatch, 
                                   string loadedMerged,
                                   IManifestCatalog manifestCatalog,
                                   ImageIdentifier imageIdentifier)
        {
            object[] parmaeters = { logicalPath, layerSetContext, loadedPatch, loadedMerged, manifestCatalog, imageIdentifier };
            Self.GetInjector().Inject(InjectSuperimposeRegistryMergeMethodName, parmaeters);
        }

        public void OnPreBiRegistryMerge(string logicalPath,
                                  string loadedOriginal,
                                  string loadedPatch,
                                  string loadedChangeset,
                                  string loadedMerged,
                                  string loadedOld,
                                  IManifestCatalog manifestCatalog,
                                  CommitOperation operation)
        {
            object[] parmaeters = { logicalPath, loadedOriginal, loadedPatch, loadedChangeset, loadedMerged, loadedOld, manifestCatalog, operation };
            Self.GetInjector().Inject(InjectPreBiRegistryMergeMethodName, parmaeters);
        }

        public void OnPrepareUpload(bool isReferenceMachine)
        {
            Self.GetInjector().Inject(InjectPrepareUploadMethodName, new object[] { isReferenceMachine });
        }

        public void OnPreLayerRecording()
        {
            Self.GetInjector().Inject(InjectPreLayerRecordingMethodName, new object[] {});
        }

        public void OnPostLayerRecording()
        {
            Self.GetInjector().Inject(InjectPostLayerRecordingMethodName, new object[] {});
        }

        public void OnLayerRegistryDelta(string logicalPath, string loadedPre, string loadedPost)
        {
            Self.GetInjector().Inject(InjectLayerRegistryDeltaMethodName, new object[] {logicalPath, loadedPre, loadedPost});
        }

        public void OnStartUpload(bool isReferenceMachine, bool captureInProgress)
        {
            Self.GetInjector().Inject(InjectStartUploadMethodName, new object[] { isReferenceMachine, captureInProgress });
        }

        public void OnSnapshotTaken(uint errorCode)
        {
            Self.GetInjector().Inject(InjectSnapshotTakenMethodName, new object[] { errorCode });
        }

        public void OnPreCommit(CommitParameters commitParameters)
        {
            object[] parmaeters = { commitParameters };
            Self.GetInjector().Inject(InjectPreCommitMethodName, parmaeters);
        }

        public void OnCancelCommit()
        {
            Self.GetInjector().Inject(InjectCancelCommitMethodName, new object[] { });
        }

        public void OnStartup(IStartupReport startupReport)
        {
            Self.GetInjector().Inject(InjectStartupMethodName, new object[] { startupReport });
        }

        /// <summary>
        /// Counts classes that have a startup method, using the same HasMethod test that
        /// AdvanceIgnitionStepIfStartupInjection uses, so the marquee total matches the steps
        /// actually advanced.
        /// </summary>
        public int StartupShimCount
        {
            get
            {
                DesktopPolicy policy = Self.GetContainer().Policy;
                if (IsBadPolicy(policy))
                {
                    logger.Info("Bad or no policy - zero startup shims");
                    return 0;
                }

                string binariesPath = Self.GetPathLore().GetPath(SpecialPath.ProgramDir);
                string assemblyPath = PathUtils.FullPath(binariesPath, policy.Configuration.InjectAssemblyName);

                int count = 0;
                foreach (string className in policy.Configuration.InjectClassName)
                {
                    if (Self.HasMethod(assemblyPath, className, InjectStartupMethodName))
                        count++;
                }

                return count;
            }
        }

        /// <summary>
        /// With a bad or missing policy nothing is called and the hook is a no-op; otherwise
        /// classes are called one by one in policy order.
        /// </summary>
        public void Inject(string methodName, object[] parameters)
        {
            DesktopPolicy policy = Self.GetContainer().Policy;
            if (IsBadPolicy(policy))
            {
                logger.InfoFormat("Bad or no policy - not injecting {0}", methodName);
                return;
            }
                
            foreach (string className in policy.Configuration.InjectClassName)
            {
                SafeInjectClass(policy, className, methodName, parameters);
            }
        }

        private bool IsBadPolicy(DesktopPolicy policy)
        {
            // A policy is unusable when it is null, names no assembly, or has no class-name list;
            // an empty list is allowed and simply calls nothing.
            return (policy == null || 
                    string.IsNullOrEmpty(policy.Configuration.InjectAssemblyName) ||
                    policy.Configuration.InjectClassName == null);
        }

        void SafeInjectClass(DesktopPolicy policy, string className, string methodName, object[] parameters)
        {
            // CheckQuitEvent sits outside the try below, so whatever it throws reaches the caller
            // instead of being logged; cancel-commit hooks skip this check.
            CheckQuitEventIfNotCancellingCommit(methodName);

            string binariesPath = Self.GetPathLore().GetPath(SpecialPath.ProgramDir);
            string fullAssemblyPath = PathUtils.FullPath(binariesPath, policy.Configuration.InjectAssemblyName);

            try
            {
                // The step is advanced before the call, so it is shown while the shim runs.
                AdvanceIgnitionStepIfStartupInjection(className, methodName, fullAssemblyPath, parameters);

                Self.DynamicCall(fullAssemblyPath, className, methodName, parameters);
            }
            catch (TargetInvocationException e)
            {
                // Exceptions thrown from inside the shim arrive wrapped in
                // TargetInvocationException; HandleInnerException rethrows, which ends the loop
                // over the remaining classes.
                string shortDescription = string.Format("{0}.{1}", className, methodName);
                string description = string.Format("assembly: {0} class: {1}, method: {2}, parameters: {3}",
                        fullAssemblyPath, className, methodName, parameters);
                HandleInnerException(e, description, shortDescription);
            }
            catch (Exception e)
            {
                // Any other failure, such as not being able to make the call, is only logged, and
                // Inject moves on to the next class.
                logger.WarnFormat("Failed to inject assembly: {0} class: {1}, method: {2}, parameters: {3}, message: {4}",
                    fullAssemblyPath, className, methodName, parameters, e.Message);
            }
        }

        private static void CheckQuitEventIfNotCancellingCommit(string methodName)
        {
            if (methodName != InjectCancelCommitMethodName)
                Self.GetQuitEvent().CheckQuitEvent();
        }

        private static void AdvanceIgnitionStepIfStartupInjection(string className, string methodName, string fullAssemblyPath, object[] parameters)
        {
            if (methodName == InjectStartupMethodName && 
                Self.HasMethod(fullAssemblyPath, className, Injector.InjectStartupMethodName))
            {
                // For the startup hook the report is the sole element of the array that OnStartup
                // builds.
                IStartupReport startupReport = (IStartupReport)parameters[0];
                string shimResourceKey = GetShimResourceKey(className);

                Self.GetMarquee().AdvanceIgnitionStep();
                startupReport.SetIgnitionStepDescription(shimResourceKey);
            }
        }

        public static string GetShimResourceKey(string shimClassName)
        {
            // Keeps the text after the last dot; for example, "A.B.StartupShim" gives
            // "StartupShim", and a name with no dot is kept whole because LastIndexOf returns -1.
            int resourceKeyStartIndex = shimClassName.LastIndexOf('.');
            return shimClassName.Substring(resourceKeyStartIndex + 1);
        }

        void HandleInnerException(TargetInvocationException exception, string description, string shortDescription)
        {
            // Matches the exact type only, and the quit event is rethrown so it reaches Ignition's
            // handler.
            if (exception.InnerException.GetType().Equals(typeof(QuitEventException)))
            {
                logger.InfoFormat("Caught quit event from {0}", description);
                throw exception.InnerException;
            }

            // IsSubclassOf excludes ShimException itself, so a plain ShimException falls through
            // to the wrapping below.
            if (exception.InnerException.GetType().IsSubclassOf(typeof(ShimException)))
            {
                logger.DebugFormat("Assembly has thrown a handled exception: {0}, message: {1}, inner exception {2}",
                    description, exception.Message, exception.InnerException);
                throw exception.InnerException;
            }

            logger.WarnFormat("Failed to inject assembly: {0}, message: {1}, inner exception {2}",
                description, exception.Message, exception.InnerException);
            logger.DebugFormat("Inner Stack Trace: {0}", new StackTrace(exception.InnerException));

            // Every other shim failure becomes a ShimException carrying the original error and a
            // "class.method" description.
            throw new ShimException(EventCodes.MajorCode.SHIM_EXECUTION_FAILED, EventCodes.MinorCode.NONE,
                shortDescription, exception.InnerException);
        }

        public void OnRestoreUserData(CommitParameters commitParameters)
        {
            Self.GetInjector().Inject(InjectRestoreUserDataMethodName, new object[] { commitParameters });
        }

        readonly ILogger logger = LogFactory.GetLogger(typeof(Injector));
    }
}
