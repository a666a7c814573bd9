using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Checks the objects a device uploaded with its CVD. A CVD holding encrypted (EFS) files can
    /// only be opened on another device with an EFS certificate of its users: without certificates,
    /// or with none that is a current EFS certificate, the files will not open there (warnings).
    /// </summary>
    public class CvdObjectsValidation : ICvdObjectsValidation
    {
        private const string EfsKeyUsage = "1.3.6.1.4.1.311.10.3.4";

        private readonly Func<DateTime> now;

        public CvdObjectsValidation()
            : this(() => DateTime.Now)
        {
        }

        public CvdObjectsValidation(Func<DateTime> now)
        {
            this.now = now;
        }

        public IList<ValidationProblem> ValidateEfsCertificates(CertificateBundle certificateBundle, Pvd cvd)
        {
            var problems = new List<ValidationProblem>();
            if (cvd == null || cvd.PvdEfsFileCount <= 0)
            {
                return problems;
            }
            if (certificateBundle == null || certificateBundle.Certificates == null || certificateBundle.Certificates.Length == 0)
            {
                problems.Add(Problem(ValidationProblemCode.NoEfsCertificates, "NoEfsCertificates"));
            }
            else if (!certificateBundle.Certificates.Any(IsCurrentEfsCertificate))
            {
                problems.Add(Problem(ValidationProblemCode.InvalidEfsCertificates, "InvalidEfsCertificates"));
            }
            return problems;
        }

        private bool IsCurrentEfsCertificate(CertificateItem item)
        {
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(Convert.FromBase64String(item.Data));
            }
            catch (Exception ex)
            {
                if (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
                {
                    return false;
                }
                throw;
            }
            DateTime time = now();
            return certificate.NotBefore <= time && time <= certificate.NotAfter &&
                   certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                              .Any(e => e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == EfsKeyUsage));
        }

        private static ValidationProblem Problem(ValidationProblemCode code, string resource)
        {
            return new ValidationProblem
                {
                    Code = code,
                    Blocking = false,
                    TitleKey = resource + "Description",
                    ErrorKey = resource + "Resolution"
                };
        }
    }
}
