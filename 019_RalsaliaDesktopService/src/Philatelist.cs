using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Collects the personal certificates of every user profile (the files of
    /// SystemCertificates\My\Certificates, named by their hex thumbprint) and the system's EFS
    /// certificate hash. Hashes are base-64 thumbprints, data the base-64 file content.
    /// </summary>
    public static class Philatelist
    {
        private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        private const string EfsCurrentKeysKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\EFS\CurrentKeys";
        private const string UserCertificatesFolder = @"AppData\Roaming\Microsoft\SystemCertificates\My\Certificates";

        public static CertificateBundle CollectCertificateBundle()
        {
            var certificates = new List<CertificateItem>();
            foreach (var profilePath in ProfilePaths())
            {
                var folder = PathUtils.FullPath(profilePath, UserCertificatesFolder);
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                foreach (var certificatePath in Directory.GetFiles(folder))
                {
                    certificates.Add(FetchCertificateData(certificatePath));
                }
            }
            return new CertificateBundle { Certificates = certificates.ToArray(), SystemEfsHash = SystemEfsHash() };
        }

        public static CertificateItem FetchCertificateData(string certificatePath)
        {
            return new CertificateItem
            {
                Hash = Convert.ToBase64String(HexToBytes(Path.GetFileName(certificatePath))),
                Data = Convert.ToBase64String(File.ReadAllBytes(certificatePath))
            };
        }

        private static IEnumerable<string> ProfilePaths()
        {
            using (var profileList = Registry.LocalMachine.OpenSubKey(ProfileListKey))
            {
                if (profileList == null)
                {
                    yield break;
                }
                foreach (var sid in profileList.GetSubKeyNames())
                {
                    using (var profile = profileList.OpenSubKey(sid))
                    {
                        var path = profile == null ? null : profile.GetValue("ProfileImagePath") as string;
                        if (path != null)
                        {
                            yield return Environment.ExpandEnvironmentVariables(path);
                        }
                    }
                }
            }
        }

        private static string SystemEfsHash()
        {
            using (var keys = Registry.LocalMachine.OpenSubKey(EfsCurrentKeysKey))
            {
                var hash = keys == null ? null : keys.GetValue("CertificateHash") as byte[];
                return hash == null ? null : Convert.ToBase64String(hash);
            }
        }

        private static byte[] HexToBytes(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; ++i)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }
    }
}
