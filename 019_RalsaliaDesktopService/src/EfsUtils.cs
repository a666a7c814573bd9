using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// EFS helpers: whether a node or attribute set is encrypted, and the users an encrypted file
    /// is shared with, read and changed through the advapi32 EFS calls (Windows only).
    /// </summary>
    public static class EfsUtils
    {
        public static bool IsEncrypted(FileAttributes attributes)
        {
            return (attributes & FileAttributes.Encrypted) != 0;
        }

        public static bool IsEncryptedNode(ManifestNode node)
        {
            return IsEncrypted(node.Attributes);
        }

        public static bool IsEncryptedFile(ManifestNode node)
        {
            return node.Type == EntryType.File && IsEncryptedNode(node);
        }

        public static bool IsEncryptedDirectory(ManifestNode node)
        {
            return node.Type == EntryType.Directory && IsEncryptedNode(node);
        }

        /// <summary>
        /// A file whose users cannot be read gives an info marked corrupted.
        /// </summary>
        public static EfsInfo QueryEfsUsers(string path)
        {
            var info = new EfsInfo();
            IntPtr list;
            if (QueryUsersOnEncryptedFile(path, out list) != 0)
            {
                info.IsCorrupted = true;
                return info;
            }
            try
            {
                var hashList = (ENCRYPTION_CERTIFICATE_HASH_LIST)Marshal.PtrToStructure(list, typeof(ENCRYPTION_CERTIFICATE_HASH_LIST));
                for (int i = 0; i < hashList.nCert_Hash; i++)
                {
                    IntPtr entry = Marshal.ReadIntPtr(hashList.pUsers, i * IntPtr.Size);
                    var hash = (ENCRYPTION_CERTIFICATE_HASH)Marshal.PtrToStructure(entry, typeof(ENCRYPTION_CERTIFICATE_HASH));
                    var blob = (EFS_HASH_BLOB)Marshal.PtrToStructure(hash.pHash, typeof(EFS_HASH_BLOB));
                    var hashBytes = new byte[blob.cbData];
                    Marshal.Copy(blob.pbData, hashBytes, 0, hashBytes.Length);
                    SecurityIdentifier sid = hash.pUserSid == IntPtr.Zero ? null : new SecurityIdentifier(hash.pUserSid);
                    info.Users.Add(new EfsInfo.EfsUserInfo(sid, hashBytes, Marshal.PtrToStringUni(hash.lpDisplayInformation)));
                }
            }
            finally
            {
                FreeEncryptionCertificateHashList(list);
            }
            return info;
        }

        public static void AddUserToEfsFile(string path, SecurityIdentifier sid, byte[] certificateBlob)
        {
            var toFree = new List<IntPtr>();
            try
            {
                var sidBytes = new byte[sid.BinaryLength];
                sid.GetBinaryForm(sidBytes, 0);
                var blob = new EFS_CERTIFICATE_BLOB { dwCertEncodingType = X509_ASN_ENCODING, cbData = certificateBlob.Length, pbData = Copy(certificateBlob, toFree) };
                var certificate = new ENCRYPTION_CERTIFICATE
                {
                    cbTotalLength = Marshal.SizeOf(typeof(ENCRYPTION_CERTIFICATE)),
                    pUserSid = Copy(sidBytes, toFree),
                    pCertBlob = Copy(blob, toFree)
                };
                var list = new ENCRYPTION_CERTIFICATE_LIST { nUsers = 1, pUsers = CopyPointers(new[] { Copy(certificate, toFree) }, toFree) };
                Check(AddUsersToEncryptedFile(path, ref list), path);
            }
            finally
            {
                toFree.ForEach(Marshal.FreeHGlobal);
            }
        }

        public static void RemoveUserFromEfsFile(string path, List<byte[]> hashBlobs)
        {
            var toFree = new List<IntPtr>();
            try
            {
                var entries = new List<IntPtr>();
                foreach (byte[] hashBlob in hashBlobs)
                {
                    var blob = new EFS_HASH_BLOB { cbData = hashBlob.Length, pbData = Copy(hashBlob, toFree) };
                    var hash = new ENCRYPTION_CERTIFICATE_HASH
                    {
                        cbTotalLength = Marshal.SizeOf(typeof(ENCRYPTION_CERTIFICATE_HASH)),
                        pHash = Copy(blob, toFree)
                    };
                    entries.Add(Copy(hash, toFree));
                }
                var list = new ENCRYPTION_CERTIFICATE_HASH_LIST { nCert_Hash = entries.Count, pUsers = CopyPointers(entries.ToArray(), toFree) };
                Check(RemoveUsersFromEncryptedFile(path, ref list), path);
            }
            finally
            {
                toFree.ForEach(Marshal.FreeHGlobal);
            }
        }

        /// <summary>
        /// The account a display name such as DOMAIN\user stands for, or null when it is not
        /// known.
        /// </summary>
        public static SecurityIdentifier SafeTranslateDisplayName(string displayName)
        {
            try
            {
                return (SecurityIdentifier)new NTAccount(displayName).Translate(typeof(SecurityIdentifier));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Check(int error, string path)
        {
            if (error != 0)
            {
                throw new System.ComponentModel.Win32Exception(error, path);
            }
        }

        private static IntPtr Copy(byte[] bytes, List<IntPtr> toFree)
        {
            IntPtr p = Marshal.AllocHGlobal(bytes.Length);
            toFree.Add(p);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            return p;
        }

        private static IntPtr Copy(object structure, List<IntPtr> toFree)
        {
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(structure));
            toFree.Add(p);
            Marshal.StructureToPtr(structure, p, false);
            return p;
        }

        private static IntPtr CopyPointers(IntPtr[] pointers, List<IntPtr> toFree)
        {
            IntPtr p = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, pointers.Length));
            toFree.Add(p);
            Marshal.Copy(pointers, 0, p, pointers.Length);
            return p;
        }

        private const int X509_ASN_ENCODING = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct EFS_HASH_BLOB { public int cbData; public IntPtr pbData; }

        [StructLayout(LayoutKind.Sequential)]
        private struct EFS_CERTIFICATE_BLOB { public int dwCertEncodingType; public int cbData; public IntPtr pbData; }

        [StructLayout(LayoutKind.Sequential)]
        private struct ENCRYPTION_CERTIFICATE_HASH { public int cbTotalLength; public IntPtr pUserSid; public IntPtr pHash; public IntPtr lpDisplayInformation; }

        [StructLayout(LayoutKind.Sequential)]
        private struct ENCRYPTION_CERTIFICATE_HASH_LIST { public int nCert_Hash; public IntPtr pUsers; }

        [StructLayout(LayoutKind.Sequential)]
        private struct ENCRYPTION_CERTIFICATE { public int cbTotalLength; public IntPtr pUserSid; public IntPtr pCertBlob; }

        [StructLayout(LayoutKind.Sequential)]
        private struct ENCRYPTION_CERTIFICATE_LIST { public int nUsers; public IntPtr pUsers; }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int QueryUsersOnEncryptedFile(string lpFileName, out IntPtr pUsers);

        [DllImport("advapi32.dll")]
        private static extern void FreeEncryptionCertificateHashList(IntPtr pHashes);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddUsersToEncryptedFile(string lpFileName, ref ENCRYPTION_CERTIFICATE_LIST pUsers);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RemoveUsersFromEncryptedFile(string lpFileName, ref ENCRYPTION_CERTIFICATE_HASH_LIST pHashes);
    }
}
