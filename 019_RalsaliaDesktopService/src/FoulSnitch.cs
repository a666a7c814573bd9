/*
 * Collects per-file failures grouped by exception type and message, and later reports each group
 * as one warning in the event log. RememberFileFoul writes a line per failure to the failed-file
 * log at once and records the path under its group. SnitchFileFouls emits one event entry per
 * group and then empties the collection. Clear empties it without reporting anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.EventCodes;

namespace Ralsalia.Desktop.Service
{
    public class FoulSnitch : IFoulSnitch
    {
        /// <summary>
        /// Treats two exceptions as the same group when they have the same exact runtime type and
        /// the same message, whatever their stack or inner exception. For example, two IOExceptions
        /// with identical messages from different files share one key. The hash combines the same
        /// two parts, which keeps it consistent with Equals.
        /// </summary>
        private class ErrorKey
        {
            public Exception exception;

            public ErrorKey(Exception exception)
            {
                this.exception = exception;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                if (obj.GetType() != typeof(ErrorKey))
                    return false;

                var other = (ErrorKey) obj;
                return other.exception.Message.Equals(exception.Message)
                       && other.exception.GetType().Equals(exception.GetType());
            }

            public override int GetHashCode()
            {
                return exception.Message.GetHashCode() ^ exception.GetType().GetHashCode();
            }
        }

        private readonly ILogger failedFileLogger = LogFactory.GetLogger("FailedFileLogger");

        /// <summary>
        /// For each group, the distinct failing paths, compared without regard to case. A path
        /// reported as X.TXT and again as x.txt counts once.
        /// </summary>
        private Dictionary<ErrorKey, HashSet<string>> errorToFileList = new Dictionary<ErrorKey,HashSet<string>>();

        public void Clear()
        {
            errorToFileList.Clear();
        }

        public void RememberFileFoul(string path, Exception e)
        {
            // Every call is logged, including repeats of a path already in its group.
            failedFileLogger.WarnFormat("{0},{1},{2}", e.GetType(), e.Message, path);

            var key = new ErrorKey(e);
            if (!errorToFileList.ContainsKey(key))
            {
                errorToFileList[key] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            errorToFileList[key].Add(path);
        }

        public void SnitchFileFouls()
        {
            foreach (var errorKey in errorToFileList.Keys)
            {
                SnitchError(errorKey);
            }

            errorToFileList.Clear();
        }

        private void SnitchError(ErrorKey errorKey)
        {
            var errorNumber = TranslateMinorCode(errorKey);
            T.Self.GetEventLogger().Log(EventLogEntryType.Warning,
                              MajorCode.MULTIPLE_FILE_ERRORS, errorNumber, DetailsForError(errorKey));
        }

        /// <summary>
        /// Types are compared exactly, so subclasses such as FileNotFoundException map to
        /// MULTIPLE_FILE_ERRORS_OTHER.
        /// </summary>
        private MinorCode TranslateMinorCode(ErrorKey key)
        {
            var exceptionType = key.exception.GetType();
            if (exceptionType == typeof(EFSFileException))
            {
                return MinorCode.MULTIPLE_FILE_ERRORS_EFS_FILE;
            }

            if (exceptionType == typeof(Win32Exception))
            {
                return MinorCode.MULTIPLE_FILE_ERRORS_WIN32;
            }

            if (exceptionType == typeof(IOException))
            {
                return MinorCode.MULTIPLE_FILE_ERRORS_IO;
            }

            return MinorCode.MULTIPLE_FILE_ERRORS_OTHER;
        }

        // fail reason%0%
        // numFiles%1%
        // "failed files"%2%
        private string DetailsForError(ErrorKey key)
        {
            // This caps how many paths are listed, not the count reported. With a cap of 3 and 5
            // files, 3 paths appear in the set's enumeration order and the count shown is 5.
            // Because i is at least 1 when compared, a cap of 0 or below lists every path.
            var numFiles = T.Self.GetConfiguration().GetConfigInt("numberOfFailedFilesToReport");
            var failedFiles = "";
            var i = 0;
            foreach (var file in errorToFileList[key])
            {
                i++;
                failedFiles += file + "\n";
                if (i == numFiles) break;
            }

            return String.Format(EventCode.GetDesktopMessage(11001),
                                      key.exception.Message,
                                      errorToFileList[key].Count,
                                      failedFiles);
        }
    }
}
