/*
 * Writes one text file into a given directory describing the operation: the current time, the
 * server CVD's action flags as enum text, and the CVD serialized to XML. The file is named after
 * the desktop state with the scheduled and manual bits cleared. Create is the only entry point; it
 * builds a short-lived instance, and any failure, such as a null CVD, ends in a warning, leaving
 * whatever lines were already written.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public class LogBookOperationSummary
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(LogBookOperationSummary));

        private const int ScheduleModifierMask = 0x3000;

        private string targetDir;
        private StreamWriter streamWriter;
        private PvdInfo serverCvdInfo;

        public static void Create(string targetDir)
        {
            try
            {
                new LogBookOperationSummary(targetDir).Go();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to create operation summary: {0}", e.Message);
            }
        }

        private LogBookOperationSummary(string targetDir)
        {
            this.targetDir = targetDir;
            // Captured once here; every later write step uses this object.
            serverCvdInfo = T.Self.GetContainer().ServerCvd;
        }

        private void Go()
        {
            // StreamWriter overwrites an existing summary of the same name; the using block closes
            // it even when a write step throws.
            streamWriter = CreateStreamWriter();
            using (streamWriter)
            {
                WriteTimestamp();
                WriteActionFlags();
                WriteCvdInfo();
            }
        }

        private void WriteTimestamp()
        {
            streamWriter.WriteLine(DateTime.Now);
        }

        private StreamWriter CreateStreamWriter()
        {
            string summaryFileName = GetOperationSummaryFileName();
            string summaryPath = PathUtils.FullPath(targetDir, summaryFileName);
            return new StreamWriter(summaryPath);
        }

        private void WriteCvdInfo()
        {
            string serializedCvd = T.Self.XmlSerializeObjectToString(serverCvdInfo);
            streamWriter.WriteLine();
            streamWriter.WriteLine(serializedCvd);
        }

        private void WriteActionFlags()
        {
            string actionFlags = GetHumanReadableActionFlags(serverCvdInfo.ActionFlags);
            streamWriter.WriteLine("Action flags: {0}", actionFlags);
        }

        private static string GetHumanReadableActionFlags(long actionFlagsLong)
        {
            // Enum.Parse accepts the numeric string, so values without a named member still parse,
            // and ToString renders the defined names or else the plain number.
            ActionFlags actionFlags = (ActionFlags) Enum.Parse(typeof (ActionFlags), actionFlagsLong.ToString());
            return actionFlags.ToString();
        }

        private static string GetOperationSummaryFileName()
        {
            DesktopState cleanDesktopState = GetCleanDesktopState();

            string desktopStateStr = Enum.GetName(typeof(DesktopState), cleanDesktopState);
            // GetName returns null for any value that is not exactly one defined member, such as a
            // combination of bits, which gives UnknownOperation.txt.
            if (desktopStateStr == null)
            {
                return "UnknownOperation.txt";
            }

            return desktopStateStr + ".txt";
        }

        /// <summary>
        /// The state comes from the marquee, not the CVD; for example 0x1005 masked with ~0x3000
        /// becomes 0x0005.
        /// </summary>
        private static DesktopState GetCleanDesktopState()
        {
            DesktopState desktopState = T.Self.GetMarquee().State;

            // We do not want to distinguish between Scheduled and Manual here for clarity in the file name...
            return desktopState & ~(DesktopState)ScheduleModifierMask;
        }

    }
}
