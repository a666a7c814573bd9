/*
 * Adds certificates received as hash plus Base64 data to the current user's Trusted People store.
 * The store is opened once for writing, and each item goes through SafeImportCertificate. Its own
 * catch means a malformed item is logged and skipped while the remaining items are still added.
 * The outer catch covers failures in opening or closing the store. Both catches report through
 * LogFailedImportCertificate, which chooses the log level from IsUserLoggedIn.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Common
{
    public class CertificateImporter
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CertificateImporter));

        public static void ImportCertificatesToTrusted(CertificateItem[] items)
        {
            try
            {
                // A null array does nothing. An empty array opens and closes the store without
                // adding anything.
                if (items == null)
                {
                    return;
                }
                var store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                foreach (var item in items)
                {
                    SafeImportCertificate(store, item);
                }
                store.Close();
            }
            catch (Exception e)
            {
                LogFailedImportCertificate(e, "ImportCertificatesToTrusted: Failed to import certificate:");
            }
        }

        private static void SafeImportCertificate(X509Store store, CertificateItem item)
        {
            try
            {
                // Data must be the Base64 form of the certificate bytes, as CertificateCollector
                // produces. Invalid Base64 throws FormatException here, and only this item is
                // skipped.
                var rawData = Convert.FromBase64String(item.Data);
                var certificate = new X509Certificate2();
                certificate.Import(rawData);
                store.Add(certificate);
                logger.DebugFormat("SafeImportCertificate: Successfully imported certificate: {0}", item.Hash);
            }
            catch (Exception e)
            {
                LogFailedImportCertificate(e, "SafeImportCertificate: Failed to import certificate:");
            }
        }

        private static void LogFailedImportCertificate(Exception e, string messageFormat)
        {
            if (IsUserLoggedIn())
            {
                logger.TraceFormat("{0} {1}, notification is unavailable - maybe user is not logged in", messageFormat, e.Message);
                return;
            }
            logger.WarnFormat("{0} {1}", messageFormat, e.Message);
        }

        private static bool IsUserLoggedIn()
        {
            return T.Self.GetSafeNotifier().GetUserData().Equals(UserData.Empty);
        }
    }
}
