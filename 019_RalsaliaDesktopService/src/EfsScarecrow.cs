/*
 * Brings the EFS user list of an encrypted file on disk in line with its manifest node. Nodes that
 * are not encrypted, or files not encrypted on disk, are left alone. The users currently on the
 * file are collected as hash blobs and compared with the node's users. If something differs, the
 * file is either re-encrypted as the logged-on user or given the manifest's users while extra
 * users are removed, as chosen by the certificate store. Any exception along the way, including
 * the explicit ones for missing data, makes the file be decrypted instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;


namespace Ralsalia.Desktop.Service
{
    public class EfsScarecrow
    {
        private static SecurityIdentifier systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static ILogger logger = LogFactory.GetLogger(typeof(EfsScarecrow));

        private string path;
        private ManifestNode node;
        private ICertificateStore certificateStore;

        /// <summary>
        /// Uses the byte-array comparer, so hash blobs are matched by content rather than by array
        /// reference.
        /// </summary>
        private HashSet<byte[]> currentHashBlobs;

        public static void FinalizeEncryptionStatus(string path, ManifestNode node, ICertificateStore certificateStore)
        {
            new EfsScarecrow(path, node, certificateStore).SafeFinalizeEncryptionStatus();   
        }

        private EfsScarecrow(string path, ManifestNode node, ICertificateStore certificateStore)
        {
            this.path = path;
            this.node = node;
            this.certificateStore = certificateStore;
            currentHashBlobs = new HashSet<byte[]>(new ByteArrayUtils.ByteArrayComparer());
        }

        private void SafeFinalizeEncryptionStatus()
        {
            try
            {
                if (!EfsUtils.IsEncryptedNode(node))
                {
                    return;
                }

                // A null or empty user list for an encrypted node is treated as an error, so the
                // catch block below decrypts the file.
                if (node.EfsInfo == null)
                {
                    throw new CantEncryptFileException(string.Format("EfsInfo for {0} is null", node.Path));
                }

                if (node.EfsInfo.Users.Count == 0)
                {
                    throw new CantEncryptFileException(string.Format("EfsInfo user list for {0} is empty", node.Path));
                }

                if (!IsEncryptedOnDisk())
                {
                    logger.DebugFormat("Path {0} is not encrypted on disk, doing nothing.", node.Path);
                    return;
                }

                CollectCurrentHashBlobs();

                // This is true when every manifest user is already present. Extra users on disk do
                // not make it false.
                if (IsAlreadyEncryptedCorrectly())
                {
                    logger.DebugFormat("Path {0} is already encrypted correctly, doing nothing.", node.Path);
                    return;
                }

                // The certificate store decides the mode. EncryptAsUserCertificateStore always
                // picks EncryptAsUser.
                if (certificateStore.ShouldEncryptAsUser)
                {
                    EncryptAsUser();
                }
                else
                {
                    UpdateEfsUserList();
                }
            }
            catch (Exception error)
            {
                logger.WarnFormat("Failed to finalize encryption status, path:{0} error:{1}", path, error.Message);
                // Any failure while finalizing falls back to decrypting the file at the given
                // path.
                T.Self.GetWin32FileSystem().DecryptFile(path);
            }
        }

        private bool IsEncryptedOnDisk()
        {
            FileAttributes attributes = T.Self.GetWin32FileSystem().GetFileAttributes(path);
            return EfsUtils.IsEncrypted(attributes);
        }

        private void CollectCurrentHashBlobs()
        {
            EfsInfo currentInfo = T.Self.QueryEfsUsers(path);

            foreach (EfsInfo.EfsUserInfo user in currentInfo.Users)
            {
                currentHashBlobs.Add(user.HashBlob);
            }
        }

        /// <summary>
        /// Decrypts the file and then encrypts it again as the logged-on user. Errors are only
        /// logged, so they do not reach the outer decrypt fallback.
        /// </summary>
        private void EncryptAsUser()
        {
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();
            try
            {
                logger.TraceFormat("Encrypting file as user (path={0})", path);
                fileSystem.DecryptFile(path);
                fileSystem.EncryptAsLoggedOnUser(path);
            }
            catch (Exception error)
            {
                logger.WarnFormat("Could not encrypt file {0} as logged on user: {1} ", path, error.Message);
            }
        }

        /// <summary>
        /// Adds each manifest user and takes its blob out of the collected set. For example, with
        /// {A,B} on disk and {B,C} in the manifest, B and C are added, the set shrinks to {A}, and
        /// A is removed.
        /// </summary>
        private void UpdateEfsUserList()
        {
            foreach (EfsInfo.EfsUserInfo userInfo in node.EfsInfo.Users)
            {
                AddUserToEfsFile(userInfo.Sid, userInfo.HashBlob);
                currentHashBlobs.Remove(userInfo.HashBlob);
            }

            // Every user present before the update is removed, except those who also appear in
            // the manifest.
            if (currentHashBlobs.Count > 0)
            {
                T.Self.RemoveUserFromEfsFile(path, new List<byte[]>(currentHashBlobs));
            }
        }

        private void AddUserToEfsFile(SecurityIdentifier userSid, byte[] userHashBlob)
        {
            // A missing certificate throws CantEncryptFileException, which leads the caller to
            // decrypt the file.
            byte[] raw = certificateStore.GetRawCertificate(userSid, userHashBlob);
            if (raw == null)
            {
                // The hash blob is logged as Base64.
                logger.WarnFormat("Failed to add user to EFS file path: {0}, userSid: {1}, userHashBlob: {2}", path, userSid, Convert.ToBase64String(userHashBlob));
                throw new CantEncryptFileException(string.Format("Missing user certificate path:{0}, userSid:{1}", path, userSid));
            }

            T.Self.AddUserToEfsFile(path, userSid, raw);
        }

        private bool IsAlreadyEncryptedCorrectly()
        {
            foreach (EfsInfo.EfsUserInfo userInfo in node.EfsInfo.Users)
            {
                if (!currentHashBlobs.Contains(userInfo.HashBlob))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
