using System;
using System.Security.Cryptography.X509Certificates;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Logging;

namespace Ralsalia.Server.Common.Ssl
{
    /// <summary>
    /// The certificate the server's TLS listener presents: the first one in the local machine's
    /// personal store whose subject and issuer names hold the configured ones
    /// (findCertificateBySubjectName, findCertificateByIssuerName); an empty name matches any.
    /// </summary>
    public static class SslUtils
    {
        private static readonly object padlock = new object();
        private static X509Certificate2 certificate;

        /// <summary>
        /// Loads the certificate with the given names; without one it throws.
        /// </summary>
        public static void Init(IEventLogger eventLogger, string subjectName, string issuerName)
        {
            X509Certificate2 found = Find(subjectName, issuerName);
            if (found == null)
            {
                eventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.UNABLE_TO_LOAD_CERTIFICATE,
                    ServerEventMinorCode.CERTIFICATE_LOOKUP_STORE, subjectName, issuerName);
                throw new InvalidOperationException(string.Format(
                    "No certificate with subject '{0}' and issuer '{1}' in the local machine store", subjectName, issuerName));
            }
            eventLogger.ReportEvent(EventSeverity.Info, ServerEventMajorCode.SUCCEEDED_TO_LOAD_CERTIFICATE,
                ServerEventMinorCode.CERTIFICATE_DETAILS, found.Subject, found.Issuer);
            lock (padlock)
            {
                certificate = found;
            }
        }

        /// <summary>
        /// The loaded certificate; the first call loads it with the configured names.
        /// </summary>
        public static X509Certificate2 GetCertificate()
        {
            lock (padlock)
            {
                if (certificate == null)
                {
                    string subjectName = ConfigEnvironment.GetConfigString(ConfigParameter.FindCertificateBySubjectName, string.Empty);
                    string issuerName = ConfigEnvironment.GetConfigString(ConfigParameter.FindCertificateByIssuerName, string.Empty);
                    certificate = Find(subjectName, issuerName);
                    if (certificate == null)
                    {
                        throw new InvalidOperationException(string.Format(
                            "No certificate with subject '{0}' and issuer '{1}' in the local machine store", subjectName, issuerName));
                    }
                }
                return certificate;
            }
        }

        private static X509Certificate2 Find(string subjectName, string issuerName)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection found = store.Certificates;
                if (!string.IsNullOrEmpty(subjectName))
                {
                    found = found.Find(X509FindType.FindBySubjectName, subjectName, false);
                }
                if (!string.IsNullOrEmpty(issuerName))
                {
                    found = found.Find(X509FindType.FindByIssuerName, issuerName, false);
                }
                return found.Count > 0 ? found[0] : null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
