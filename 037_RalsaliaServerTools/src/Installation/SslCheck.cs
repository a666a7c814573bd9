/*
 * Validates a certificate with a given subject and issuer by calling SslUtils.Init with the two
 * values, treating any exception as a failed check. The result is reported only through the exit
 * code and console text: 0 when Init returns, 1 when it throws, 2 on too few arguments. Init
 * receives a NullEventLogger, an IEventLogger whose members discard every event, so any logging
 * Init does is suppressed.
 */
using System;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Ssl;

namespace Ralsalia.Server.Tools.Installation
{
    class SslCheck
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = 1;
        private const int ExitCodeUsage = 2;

        private static void PrintUsage()
        {
            Console.Error.WriteLine("Usage:");
            Console.Error.WriteLine("  {0} <certificate subject> <certificate issuer>", typeof(SslCheck).Name);
        }

        public static int Main(string[] args)
        {
            // Only fewer than two arguments is rejected; extra arguments are ignored.
            if (args.Length < 2)
            {
                PrintUsage();
                return ExitCodeUsage;
            }

            var certSubject = args[0];
            var certIssuer = args[1];

            try
            {
                Console.WriteLine("Validating certificate with subject '{0}' and issuer '{1}'", certSubject, certIssuer);
                // Init is the only call inside the try, and a normal return is taken as a valid
                // certificate.
                SslUtils.Init(new NullEventLogger(), certSubject, certIssuer);
                return ExitCodeSuccess;
            }
            catch (Exception e)
            {
                // Only the exception message is printed, not its stack trace or inner exception.
                // It goes to standard output, while the usage text goes to standard error.
                Console.WriteLine("Failed to validate certificate: {0}", e.Message);
                return ExitCodeFailure;
            }
        }
    }

    /// <summary>
    /// Satisfies IEventLogger with no-op members so SslUtils.Init can run without a real event
    /// sink. Nothing is recorded, and no member throws.
    /// </summary>
    internal class NullEventLogger : IEventLogger
    {
        /// <summary>
        /// All three LogEvent overloads ignore their arguments, including the exception, and return
        /// at once.
        /// </summary>
        public void LogEvent(Ralsalia.Common.Events.EventSeverity eventSeverity, Ralsalia.Common.Events.ServerEventMajorCode shortDescription, Ralsalia.Common.Events.ServerEventMinorCode longDescription, Exception e, params object[] longDescriptionParams)
        {
        }

        public void LogEvent(Ralsalia.Common.Events.EventSeverity eventSeverity, Ralsalia.Common.Events.ServerEventMajorCode shortDescription, Ralsalia.Common.Events.ServerEventMinorCode longDescription, string exceptionDescription, params object[] longDescriptionParams)
        {
        }

        public void LogEvent(Ralsalia.Common.Events.EventType eventType, string eventSource, Ralsalia.Common.Events.EventSeverity eventSeverity, Ralsalia.Common.Events.ServerEventMajorCode shortDescription, Ralsalia.Common.Events.ServerEventMinorCode longDescription, string exceptionDescription, params object[] longDescriptionParams)
        {
        }

        /// <summary>
        /// The private setter is never called in this class, so Source keeps its default value.
        /// </summary>
        public Ralsalia.Common.Events.EventSource Source
        {
            get;
            private set;
        }

        /// <summary>
        /// Every ReportAndLogEvent and ReportEvent overload returns a new EventId built from 0L.
        /// Callers always receive the same id value and cannot tell one discarded event from
        /// another.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, string exceptionDescription, Ralsalia.Common.Events.EventSeverity severity, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        public Ralsalia.Common.SerializedObjects.EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, Ralsalia.Common.Events.EventSeverity severity, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, Exception e, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        public Ralsalia.Common.SerializedObjects.EventId ReportAndLogEvent(Ralsalia.Common.Events.EventSeverity severity, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        /// <summary>
        /// The StorageException passed here is discarded too; nothing is rethrown.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.EventId ReportAndLogEvent(Ralsalia.Server.Common.Database.StorageException storageException)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        public Ralsalia.Common.SerializedObjects.EventId ReportAndLogEvent(Ralsalia.Common.Events.EventSeverity severity, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, Exception exception, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        public Ralsalia.Common.SerializedObjects.EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, Ralsalia.Common.Events.EventSeverity severity, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        public Ralsalia.Common.SerializedObjects.EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, string cvdName, Ralsalia.Common.Events.EventSeverity severity, string messageStr, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        /// <summary>
        /// The ReportEvent overloads follow the same pattern as ReportAndLogEvent: every argument,
        /// including the time stamp and exception variants, is ignored.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.EventId ReportEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, Ralsalia.Common.Events.EventSeverity eventSeverity, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        public Ralsalia.Common.SerializedObjects.EventId ReportEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, Ralsalia.Common.Events.EventType eventType, Ralsalia.Common.Events.EventSeverity eventSeverity, DateTime time, Ralsalia.Common.Events.ServerEventMajorCode shortDescription, Ralsalia.Common.Events.ServerEventMinorCode longDescription, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        public Ralsalia.Common.SerializedObjects.EventId ReportEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, Ralsalia.Common.Events.EventType eventType, Ralsalia.Common.Events.EventSeverity eventSeverity, DateTime time, Ralsalia.Common.Events.ServerEventMajorCode shortDescription, Ralsalia.Common.Events.ServerEventMinorCode longDescription, string exceptionDescription, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        public Ralsalia.Common.SerializedObjects.EventId ReportEvent(Ralsalia.Common.Events.EventSeverity eventSeverity, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        public Ralsalia.Common.SerializedObjects.EventId ReportEvent(Ralsalia.Common.Events.EventSeverity eventSeverity, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, Exception e, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }

        /// <summary>
        /// The logEventToFile flag has no effect here; no file is written whatever its value.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.EventId ReportEvent(Ralsalia.Common.Events.EventSeverity eventSeverity, Ralsalia.Common.Events.ServerEventMajorCode majorCode, Ralsalia.Common.Events.ServerEventMinorCode minorCode, string details, bool logEventToFile, params string[] longDescriptionParams)
        {
            return new Ralsalia.Common.SerializedObjects.EventId(0L);
        }
    }
}
