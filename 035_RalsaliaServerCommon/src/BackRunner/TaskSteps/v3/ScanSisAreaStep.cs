using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Goes over the single-instance store of the active volume in parts. Each entry named by a
    /// signature and changed since the last full pass is read to its end: one that reads is
    /// reported valid, one that fails invalid. A pass that reaches the end completes the volume
    /// scan; PendingCheckTime is when that pass began.
    /// </summary>
    public class ScanSisAreaStep : EnvironmentTaskStepBase<IScanSisAreaEnvironment>
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ScanSisAreaStep));

        public ScanSisAreaStep(IScanSisAreaEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var volume = Environment.GetActiveVolume();
            if (volume == null)
            {
                return Success();
            }
            if (Environment.LastEntry == null)
            {
                Environment.PendingCheckTime = DateTime.UtcNow;
            }
            IFileSystem fileSystem = Environment.MountVolumeRaw(volume);
            var checker = new EntryChecker(Environment, fileSystem, Environment.CreateThrottler());
            IIterativeScanner scanner = Environment.CreateScanner(fileSystem, checker);
            try
            {
                scanner.Scan(Environment.LastEntry, Environment.QueueStatus);
            }
            catch (TaskStoppedException)
            {
                Environment.LastEntry = scanner.LastDone;
                return Yield();
            }
            Environment.LastEntry = scanner.LastDone;
            if (scanner.LastDone != null)
            {
                return Yield();
            }
            Environment.CompleteVolumeScan();
            return Success();
        }

        private class EntryChecker : IScanEventHandler
        {
            private readonly IScanSisAreaEnvironment environment;
            private readonly IFileSystem fileSystem;
            private readonly IScanSisAreaThrottler throttler;
            private readonly byte[] buffer = new byte[64 * 1024];

            public EntryChecker(IScanSisAreaEnvironment environment, IFileSystem fileSystem, IScanSisAreaThrottler throttler)
            {
                this.environment = environment;
                this.fileSystem = fileSystem;
                this.throttler = throttler;
            }

            public void OnScanStart()
            {
            }

            public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
            {
            }

            public void OnScanDirFinish(string path)
            {
            }

            public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
            {
                Signature signature;
                try
                {
                    signature = new Signature(path.Replace(@"\", string.Empty));
                }
                catch (Exception)
                {
                    return;
                }
                if (fileEntryInfo.ModifyTime < environment.LastCheckTime)
                {
                    return;
                }
                throttler.ThrottleIfNeeded();
                try
                {
                    using (IFileStream stream = fileSystem.OpenFileRead(new FileProperties { path = path }))
                    {
                        while (stream.Read(buffer, 0, buffer.Length) > 0)
                        {
                        }
                    }
                    environment.ReportValidEntry(signature);
                }
                catch (Exception e)
                {
                    logger.Warn(string.Format("SIS entry {0} cannot be read", path), e);
                    environment.ReportInvalidEntry(signature);
                }
            }

            public void OnScanEnd()
            {
            }
        }
    }
}
