/*
 * Copies the machine state repository database from the snapshot into the ephemeral folder and
 * reads each package's full name and signature origin from its Package table. Each origin is
 * written as a DWORD into the Origins key of the merged software hive, under a value name derived
 * by hashing the lowercased package name. OnPreCommit acts only on image downloads that carry a
 * change-set image, and only when the original hive is Windows 10 or later. Init must fill the
 * path fields before Go runs. Go copies, opens, queries and writes, then always merges the
 * original hive's Origins key into the merged hive.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Maintains the machine side packages' origins (signatures):
    ///
    /// 1. Copies the machine state repository files to the ephemeral folder and reads the signature origin of each package
    /// 2. Writes the origins, keyed by the hashed package name, into the merged software hive
    /// 3. Preserves the origins found in the original software hive
    /// </summary>
    public class AppxOriginsShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AppxOriginsShim));

        /// <summary>
        /// Passed to GetSpecialFolderAsDefaultUser in Init to locate the folder whose AppRepository
        /// subfolder holds the state repository files.
        /// </summary>
        private const int CsidlCommonAppData = 35;

        IWin32FileSystem win32FileSystem;
        private string originsKeyPath;
        private string appDataPath;
        private string dbPath;
        private CommitParameters commitParameters;
        /// <summary>
        /// Assigned and disposed inside CreatelOriginsFromQueryResult, so SafeSetOriginsValue can
        /// only use it while that method's loop is running.
        /// </summary>
        private INativeKey originsKey;
        /// <summary>
        /// Like originsKey, this lives only for the query loop, and HashPackageName relies on it
        /// being open there.
        /// </summary>
        private SHA256 sha256;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            // Both checks return before Init, so an irrelevant commit leaves every field unset.
            if (!IsRelevantOperation(commitParameters))
            {
                logger.Debug("Irrelevant operation, doing nothing");
                return;
            }
            if (!RelevantOs(commitParameters))
            {
                logger.Debug("Irrelevant OS version, doing nothing");
                return;
            }

            Init(commitParameters);
            Go();
        }

        private void Init(CommitParameters commitParameters)
        {
            this.commitParameters = commitParameters;
            // This is a path to the merged hive's loaded location, and it is opened later relative
            // to HKEY_LOCAL_MACHINE.
            originsKeyPath = PathUtils.FullPath(commitParameters.LoadedMergedSoftwareHive, "Microsoft\\Windows\\CurrentVersion\\AppModel\\Origins");
            // The database is read from this ephemeral copy, not from its live location.
            dbPath = T.Self.GetPathLore().EphemeralPath("StateRepository-Machine.srd");
            appDataPath = T.Self.GetSpecialFolderAsDefaultUser(CsidlCommonAppData);
            win32FileSystem = T.Self.GetWin32FileSystem();
        }

        private void Go()
        {
            // This must run before the database is opened, because dbPath points at the copied
            // file.
            CopyStateRepositoryFiles();
            // Either helper returns null on failure, and using accepts null, so a missing or
            // unreadable database only skips the writes.
            using (ISqliteWrapper sqliteWrapper = SafeOpenStateRepositoryDb())
            using (IDataReader dataReader = SafeQueryPackageOrigins(sqliteWrapper))
            {
                if (dataReader != null)
                {
                    CreatelOriginsFromQueryResult(dataReader);
                }
            }
            // Runs whether or not any origins were written, and after them.
            PreserveLocalRegistryOrigins();
        }

        private void PreserveLocalRegistryOrigins()
        {
            T.Self.MergeRegistry(commitParameters.LoadedOrigSoftwareHive, commitParameters.LoadedMergedSoftwareHive, "Microsoft\\Windows\\CurrentVersion\\AppModel\\Origins", T.Self.CreateEmptyHiveSieve());
        }

        private void CreatelOriginsFromQueryResult(IDataReader dataReader)
        {
            using (sha256 = new SHA256Cng())
            using (originsKey = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, originsKeyPath, Win32Defs.RegSAM.AllAccess))
            {   
                while (dataReader.Read())
                {
                    // Column 0 is PackageFullName and column 1 is SignatureOrigin, in the order of
                    // the SELECT.
                    SafeSetOriginsValue(dataReader.GetString(0), dataReader.GetInt32(1));
                }
            }
        }

        private static IDataReader SafeQueryPackageOrigins(ISqliteWrapper sqliteWrapper)
        {
            if (sqliteWrapper == null)
            {
                return null;
            }
            try
            {
                // The reader is returned unread; the caller's using disposes it after the loop.
                return sqliteWrapper.Query("SELECT PackageFullName,SignatureOrigin from Package");
            }
            catch (Exception error)
            {
                logger.ErrorFormat("Failed to query DB", error);
                return null;
            }
        }

        private ISqliteWrapper SafeOpenStateRepositoryDb()
        {
            try
            {
                return T.Self.OpenSqliteDb(dbPath);
            }
            catch (Exception error)
            {
                logger.ErrorFormat("Failed to open StateRepository DB from {0}, Error: {1}", dbPath, error.Message);
                return null;
            }
        }

        private void SafeSetOriginsValue(string packageName, int packageSignatureOrigin)
        {
            // The hash is computed outside the try, so a hashing failure ends the whole loop,
            // while a failed SetValue skips only this package.
            string valueName = HashPackageName(packageName);
            NativeRegistryValue value = NativeRegistryValue.FromDword(valueName, (uint)packageSignatureOrigin);
            try
            {
                originsKey.SetValue(value);
                logger.TraceFormat("Set origin value {0},{1} for package {2}", valueName, packageSignatureOrigin, packageName);

            }
            catch (Exception error)
            {
                logger.ErrorFormat("Failed to set origin value {0},{1} for package {2}, Error: {3}", valueName, packageSignatureOrigin, packageName, error);
            }
        }

        private string HashPackageName(string packageName)
        {
            // The name is lowercased with the invariant culture so differently cased names hash
            // the same, then encoded as UTF-16LE. SHA-256 gives 32 bytes, which Base64 turns into
            // 44 characters ending in one '=' pad.
            byte[] bytes = Encoding.Unicode.GetBytes(packageName.ToLower(CultureInfo.InvariantCulture));
            byte[] hash = sha256.ComputeHash(bytes);
            string hashString = Convert.ToBase64String(hash);
            // Drops that trailing pad, leaving a 43-character value name.
            return RemoveLastCharater(hashString);
        }

        private static string RemoveLastCharater(string s)
        {
            return s.Remove(s.Length - 1);
        }

        private void CopyStateRepositoryFiles()
        {
            foreach (string fileName in Constants.StateRepositoryFileNames)
            {
                // Each file is taken from the AppRepository folder under the default user's
                // special folder, and its name is kept when it is copied.
                string filePath = PathUtils.FullPath(appDataPath, "Microsoft\\Windows\\AppRepository", fileName);
                CopyFileToEphemeral(filePath);
            }
        }

        private void CopyFileToEphemeral(string realPath)
        {
            // Reads from the snapshot path, so the copy does not depend on the live files being
            // unlocked.
            string pathInVss = T.Self.GetVssSnapshot().TranslatePath(realPath);
            string fileName = PathUtils.FileName(realPath);
            string ephemeralPath = T.Self.GetPathLore().EphemeralPath(fileName);
            SafeCopyFile(pathInVss, ephemeralPath);
        }

        private void SafeCopyFile(string pathInVss, string ephemeralPath)
        {
            try
            {
                win32FileSystem.CopyFile(pathInVss, ephemeralPath, false);
            }
            catch (Win32Exception error)
            {
                // A failed copy only logs a warning; the database open that follows then fails or
                // reads a stale copy.
                logger.WarnFormat("Unable to copy {0} to {1}, Error: {2}", pathInVss, ephemeralPath, error.Message);
            }
        }

        private static bool IsRelevantOperation(CommitParameters commitParameters)
        {
            // Each null check guards the next member access, so a download without a change-set
            // image is ignored.
            return commitParameters.Operation == CommitOperation.DownloadImage &&
                commitParameters.ManifestCatalog != null &&
                commitParameters.ManifestCatalog.ImageIngredients != null &&
                commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage != null;
        }

        private bool RelevantOs(CommitParameters commitParameters)
        {
            // The version is read from the original software hive, not the merged one.
            OSVersion osVersion = T.Self.GetOsFamilyVersion(commitParameters.LoadedOrigSoftwareHive);
            return OsVersionUtils.IsWin10OrLaterAnyBitness(osVersion);
        }
    }
}
