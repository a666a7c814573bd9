/*
 * Collects minimal sets after boot and after each login, and uploads each set once through the
 * gofer object store. The boot set is created at construction with the configured after-boot
 * interval; OnLogin swaps in a fresh login set built with the login interval. Upload sends the
 * boot set and then the login set, recording completion in the container's
 * FinishedDynamicSetUpload and FinishedLoginSetUpload flags so later calls skip them. Abort
 * forwards to the purveyor that both sets share.
 */
using System.Diagnostics;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class Stenographer : IStenographer
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(Stenographer));
        private IMinimalSetPurveyor minimalSetPurveyor = T.Self.CreateMinimalSetPurveyor();
        private IGofer gofer = T.Self.GetContainer().Gofer;
        private IEventLogger eventLogger = T.Self.GetEventLogger();

        private IMinimalSet bootMinimalSet;
        /// <summary>
        /// Stays null until the first OnLogin, which is how UploadLoginSet tells that no login has
        /// happened.
        /// </summary>
        private volatile IMinimalSet loginMinimalSet;
        private int bootInterval;
        private int loginInterval;
        private IContainer container = T.Self.GetContainer();
        private IConfiguration config = T.Self.GetConfiguration();

        public Stenographer()
        {
            bootInterval = config.GetConfigInt("hintsCollectionIntervalAfterBoot");
            loginInterval = config.GetConfigInt("hintsCollectionIntervalAfterLogin");
            logger.DebugFormat("Boot set interval = {0} ms, login set interval = {1} ms", bootInterval, loginInterval);
            bootMinimalSet = T.Self.CreateMinimalSet(bootInterval, minimalSetPurveyor);
        }

        public void Upload()
        {
            UploadDynamicSet();
            UploadLoginSet();
        }

        private void UploadDynamicSet()
        {
            if (container.FinishedDynamicSetUpload)
            {
                logger.Debug("Already uploaded boot dynamic minimal set.");
                return;
            }
            // The boot set is sent only when the container reports AfterBoot; otherwise nothing is
            // sent and the flag stays false.
            if (!container.AfterBoot)
            {
                logger.Debug("Not after boot, boot minimal set is discarded");
                return;
            }
            // A null from Get means no set is available yet, and the flag stays false, so the next
            // Upload tries again.
            DynamicMinimalSet bootSet = bootMinimalSet.Get();
            if (bootSet == null)
            {
                logger.Debug("No dynamic minimal set available.");
                return;
            }

            gofer.SetObject("dynamicMinimalSet.xml", bootSet);
            container.FinishedDynamicSetUpload = true;
            logger.Debug("Finished uploading dynamic minimal set.");
            eventLogger.Log(EventLogEntryType.Information, EventCodes.MajorCode.FINISH_UPLOADING_MINIMAL_SET, EventCodes.MinorCode.NONE, "");
        }

        private void UploadLoginSet()
        {
            if (container.FinishedLoginSetUpload)
            {
                logger.Debug("Already uploaded login minimal set.");
                return;
            }
            if (loginMinimalSet == null)
            {
                logger.Debug("No login minimal set available (no login detected).");
                return;
            }
            DynamicMinimalSet loginSet = loginMinimalSet.Get();
            if (loginSet == null)
            {
                logger.Debug("No login minimal set available.");
                return;
            }

            gofer.SetObject("loginMinimalSet.xml", loginSet);
            container.FinishedLoginSetUpload = true;
            logger.Debug("Finished uploading login minimal set.");
            eventLogger.Log(EventLogEntryType.Information, EventCodes.MajorCode.FINISH_UPLOADING_LOGIN_MINIMAL_SET, EventCodes.MinorCode.NONE, "");
        }

        public void Abort(bool graceful)
        {
            minimalSetPurveyor.Abort(graceful);
        }

        public void OnLogin()
        {
            logger.Info("OnLogin");
            // The new set is published and the upload flag cleared before the old set is disposed,
            // so the next Upload sends the new login's set instead of treating it as done.
            var oldLoginMinimalSet = loginMinimalSet;
            loginMinimalSet = T.Self.CreateMinimalSet(loginInterval, minimalSetPurveyor);
            container.FinishedLoginSetUpload = false;

            if (oldLoginMinimalSet != null) oldLoginMinimalSet.Dispose();
        }
    }
}
