/*
 * Serves a web explorer over CVDs: it lists and searches CVDs, lists archives, browses
 * directories, reads file details, downloads one file or a zip of many, checks selections for
 * EFS-encrypted files, and handles login, version checks and turning web access on. Each per-CVD
 * request first asks the validator for a CvdAccessInfo. Most of them then record admin access
 * through the session manager, call the CVD explorer, and convert UTC times into the CVD's time
 * zone before returning. Faults already in ManagementServerFaultCode form pass through unchanged,
 * RemoteStorageException becomes ReadingFromRemoteServer, and any other error is logged and
 * becomes Other. Admin sessions hold a shared set of CVD ids, locked on use, so each CVD's admin
 * access is audited once per session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.IO;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.CvdExplorer;
using Ralsalia.Management.Explorer.Sessions;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Manifest;


namespace Ralsalia.Management.Explorer
{
    public class ExplorerApiLogic : IExplorerApiLogic
    {
        /// <summary>
        /// One logger is shared by every instance, because it is static.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ExplorerApiLogic));

        /// <summary>
        /// The eight collaborators are read once in the constructor and never reassigned; per-user
        /// state lives in the session manager, not in this object.
        /// </summary>
        private readonly IStorage storage;
        private readonly IManagementStorageOperations managementStorageOperations;
        private readonly IExplorerValidator validator;
        private readonly IExplorerFileAccessor explorerFileAccessor;
        private readonly IAuditEventGenerator auditEventGenerator;
        private readonly ICvdExplorer cvdExplorer;
        private readonly ISessionManager sessionManager;
        private readonly IServerRefresher configRefresher;

        /// <summary>
        /// Reads every dependency from ExplorerEnvironment's static members, so that environment
        /// must be populated before an instance is built. Later changes to ExplorerEnvironment are
        /// not seen by an existing instance.
        /// </summary>
        public ExplorerApiLogic()
        {
            storage = ExplorerEnvironment.Storage;
            managementStorageOperations = ExplorerEnvironment.ManagementStorageOperations;
            validator = ExplorerEnvironment.Validator;
            cvdExplorer = ExplorerEnvironment.CvdExplorer;
            explorerFileAccessor = ExplorerEnvironment.FileAccessor;
            auditEventGenerator = ExplorerEnvironment.AuditEventGenerator;
            sessionManager = ExplorerEnvironment.SessionManager;
            configRefresher = ExplorerEnvironment.ServerRefresher;
        }

        /// <summary>
        /// Runs the query inside storage.RunQuery, keyed by the user's Sid. An empty result is an
        /// error here (NoCVDsFound fault), whereas GetAllCvds returns an empty list. There is no
        /// try block, so storage exceptions reach the caller without being wrapped.
        /// </summary>
        public IList<ExplorerCvdInfo> GetUserCvds(User user)
        {
            logger.DebugFormat("Root access - looking for CVDs for {0}", user);

            // Int32.MaxValue is passed as the third argument, so the call itself sets no smaller
            // bound.
            IList<Pvd> userCvds = storage.RunQuery(session => managementStorageOperations.GetUserCvds(session, user.Sid, Int32.MaxValue));

            if (userCvds.Count == 0)
            {
                logger.DebugFormat("No CVDs found for {0}", user);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode((ServerEventMajorCode)EventsCodes.MajorCode.WebServer, (ServerEventMinorCode)EventsCodes.MinorCode.Web.NoCVDsFound));
            }

            return ToExplorerCvdInfo(userCvds);
        }

        /// <summary>
        /// The user is used only in the log line; the search string goes to storage unchanged, and
        /// no match yields an empty list rather than a fault.
        /// </summary>
        public IList<ExplorerCvdInfo> GetAllCvds(User user, string searchString)
        {
            logger.DebugFormat("Root access - searching CVDs, search string: {0}, user: {1}", searchString, user);

            IList<Pvd> cvds = storage.RunQuery(session => managementStorageOperations.GetMatchingUserCvds(session, searchString));

            return ToExplorerCvdInfo(cvds);
        }

        /// <summary>
        /// Validates Archive access under the EfsBrowse major code, then returns archive details
        /// with their times converted. Unlike the browsing and download methods, it does not call
        /// AuditCvdAccess.
        /// </summary>
        public FullCvdInfo GetCvdArchives(User user, PvdId pvdId)
        {
            logger.DebugFormat("List archives - cvd: {0}, user: {1}", pvdId, user);

            try
            {
                CvdAccessInfo cvdAccessInfo = validator.ValidateCvdIsWebAccessible(user, pvdId, CvdAccessType.Archive, ServerEventMajorCode.EfsBrowse);
                IList<ExtendedArchiveInfo> archives = explorerFileAccessor.GetCvdArchives(cvdAccessInfo.Cvd);

                return BuildFullCvdInfo(cvdAccessInfo, archives);
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                throw;
            }
            catch (RemoteStorageException)
            {
                // Remote read failures are mapped to a distinct minor code and are not logged,
                // unlike the general case below.
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.EfsBrowse, (ServerEventMinorCode)EventsCodes.MinorCode.Web.ReadingFromRemoteServer));
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("Unhandled exception in GetCvdArchives({0})", pvdId), ex);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.EfsBrowse, (ServerEventMinorCode)EventsCodes.MinorCode.Web.Other));
            }
        }

        /// <summary>
        /// Validates Dir access, audits admin access before reading, so the audit is sent even if
        /// the listing then fails, and builds the reply through BuildDirectoryContents.
        /// </summary>
        public DirectoryContents ListDirectoryContents(User user, PvdId pvdId, ImageVersion version, string path)
        {
            logger.DebugFormat("Browsing - cvd: {0}, version: {1}, path: {2}, user: {3}", pvdId, version, path, user);

            try
            {
                CvdAccessInfo cvdAccessInfo = validator.ValidateCvdIsWebAccessible(user, pvdId, CvdAccessType.Dir, ServerEventMajorCode.EfsBrowse);
                AuditCvdAccess(user, cvdAccessInfo);
                DirContentsWithArchiveInfo entries = cvdExplorer.GetDirectoryContents(cvdAccessInfo, version, path);

                return BuildDirectoryContents(cvdAccessInfo, entries);
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                throw;
            }
            catch (RemoteStorageException)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.EfsBrowse, (ServerEventMinorCode)EventsCodes.MinorCode.Web.ReadingFromRemoteServer));
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("Unhandled exception in ListDirectoryContents({0}, {1}, {2})", pvdId, version, path), ex);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.EfsBrowse, (ServerEventMinorCode)EventsCodes.MinorCode.Web.Other));
            }
        }

        /// <summary>
        /// File lookups are validated and reported under the WebDownload major code, not EfsBrowse.
        /// </summary>
        public ManagementFileInfo GetFileInfo(User user, PvdId pvdId, ImageVersion version, string path)
        {
            logger.DebugFormat("Get file info - cvd: {0}, version: {1}, path: {2}, user: {3}", pvdId, version, path, user);

            try
            {
                CvdAccessInfo cvdAccessInfo = validator.ValidateCvdIsWebAccessible(user, pvdId, CvdAccessType.File, ServerEventMajorCode.WebDownload);
                AuditCvdAccess(user, cvdAccessInfo);
                ManagementFileInfo fileInfo = cvdExplorer.GetFileInfo(cvdAccessInfo, version, path);
                // Mutates the object returned by the explorer, replacing its UTC Modified time
                // with CVD-local time.
                SetLocalizedTime(cvdAccessInfo, fileInfo);
                return fileInfo;
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                throw;
            }
            catch (RemoteStorageException)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.ReadingFromRemoteServer));
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("Unhandled exception in GetFileInfo({0}, {1}, {2})", pvdId, version, path), ex);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.Other));
            }
        }

        /// <summary>
        /// Converts with ConvertTimeFromUtc, which throws ArgumentException for a DateTime whose
        /// Kind is Local. The public callers turn that into an Other fault.
        /// </summary>
        private static void SetLocalizedTime(CvdAccessInfo cvdAccessInfo, ManagementFileSystemElementInfo fileInfo)
        {
            Pvd cvd = cvdAccessInfo.Cvd;
            TimeZoneInfo timeZone = GetTimeZone(cvd);
            fileInfo.Modified = TimeZoneInfo.ConvertTimeFromUtc(fileInfo.Modified, timeZone);
        }

        /// <summary>
        /// Same validation and audit steps as GetFileInfo, then opens the file and records a
        /// download audit before handing back the stream.
        /// </summary>
        public System.IO.Stream DownloadFile(User user, PvdId pvdId, ImageVersion version, string path)
        {
            logger.DebugFormat("Download - cvd: {0}, version: {1}, path: {2}, user: {3}", pvdId, version, path, user);

            try
            {
                CvdAccessInfo cvdAccessInfo = validator.ValidateCvdIsWebAccessible(user, pvdId, CvdAccessType.File, ServerEventMajorCode.WebDownload);
                AuditCvdAccess(user, cvdAccessInfo);

                IFileStream fileStream = cvdExplorer.OpenFileStream(cvdAccessInfo, version, path);

                // A null stream means the file is absent. The fault is thrown inside the try block
                // and passes through the first catch unchanged.
                if (fileStream == null)
                {
                    logger.WarnFormat("Error opening CVD file {0} - file was not found on disk", path);
                    throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.FileNotFound));
                }

                // Admin audits receive the path rewritten by FixFullPath into drive-letter form;
                // normal user audits receive the path as supplied.
                if (user.AdminMode)
                {
                    auditEventGenerator.AuditWebAdminDownloadFile(cvdAccessInfo.Cvd, FixFullPath(path));
                }
                else
                {
                    auditEventGenerator.AuditWebDownloadFile(cvdAccessInfo.Cvd, path);
                }

                // The stream is returned open. Whoever consumes it disposes it, which triggers the
                // closing log line in LoggingStreamWrapper.
                return new LoggingStreamWrapper(fileStream);
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                throw;
            }
            catch (RemoteStorageException)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.ReadingFromRemoteServer));
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("Unhandled exception in DownloadFile({0}, {1}, {2})", pvdId, version, path), ex);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.Other));
            }
        }

        /// <summary>
        /// List Download zip file
        /// </summary>
        public System.IO.Stream DownloadFiles(User user, PvdId pvdId, ImageVersion version, string[] pathList)
        {
            // string.Join runs before the try block, so a null pathList throws
            // ArgumentNullException unwrapped instead of becoming a fault.
            logger.DebugFormat("Download Files - cvd: {0}, version: {1}, path: {2}, user: {3}", pvdId, version, string.Join(", ",pathList), user);

            try
            {
                CvdAccessInfo cvdAccessInfo = validator.ValidateCvdIsWebAccessible(user, pvdId, CvdAccessType.File, ServerEventMajorCode.WebDownload);
                AuditCvdAccess(user, cvdAccessInfo);

                // allPaths gathers every file and directory to be zipped. commonParent is folded
                // across all inspected paths by GetCommonParent.
                IList<string> allPaths = new List<string>();
                string commonParent = null;

                foreach (string filePath in pathList)
                {
                    // Each requested path has its own try block, so one unreadable path is logged
                    // and skipped while the rest still download.
                    try
                    {
                        var entryType = cvdExplorer.GetEntryType(cvdAccessInfo, version, filePath);
                        // commonParent is updated before the type check, so a path of unexpected
                        // type still narrows it. A path whose GetEntryType threw does not.
                        commonParent = GetCommonParent(commonParent, filePath);
                        if (entryType == EntryType.File)
                        {
                            allPaths.Add(filePath);
                        }
                        else if (entryType == EntryType.Directory)
                        {
                            // The filter always returns false, so the traversal never stops early
                            // and visits every descendant, adding the full path of each file and
                            // subdirectory.
                            TraverseDirectoryContents(cvdAccessInfo, version, filePath, (parentDir, elementInfo) =>
                                                                                            {
                                                                                                var fullElementPath = PathUtils.FullPath(parentDir,
                                                                                                                                         elementInfo.Name);
                                                                                                allPaths.Add(fullElementPath);

                                                                                                return false;
                                                                                            });
                            // The directory itself is added after its contents, so an empty
                            // directory still contributes one entry and keeps allPaths non-empty.
                            allPaths.Add(filePath);
                        }
                        else
                        {
                            logger.Warn($"Unexpected type {entryType} file is in List download files ({pvdId}, {version}, {filePath})");   
                        }
                    }
                    catch (Exception ex)
                    {
                        // Fatal exceptions leave the loop and abort the whole request through the
                        // outer handlers; all others only skip this path.
                        if (ExceptionUtils.IsExceptionFatal(ex))
                        {
                            throw;
                        }
                        logger.Warn(string.Format("Unhandled exception in List download files ({0}, {1}, {2})", pvdId, version, filePath), ex);
                    }
                }

                // Reached with nothing collected when pathList is empty, or when every path failed
                // or had an unexpected type.
                if (allPaths.Count == 0)
                {
                    throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.NoFilesSelected));
                }

                // Admin audits get every collected path in drive-letter form, built in the same
                // order as allPaths.
                if (user.AdminMode)
                {
                    var list = new List<string>();

                    foreach (string path in allPaths)
                    {
                        list.Add(FixFullPath(path));
                    }

                    auditEventGenerator.AuditWebAdminDownloadFiles(cvdAccessInfo.Cvd, list.ToArray());
                }
                else
                {
                    auditEventGenerator.AuditWebDownloadFiles(cvdAccessInfo.Cvd, allPaths.ToArray());
                }

                // The zip stream receives the explorer, the access info, the version, the
                // collected paths and the common parent. The common parent is "" when the paths
                // share no leading component.
                return new ZipFileStream(cvdExplorer, cvdAccessInfo, version, allPaths, commonParent);
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                throw;
            }
            catch (RemoteStorageException)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.ReadingFromRemoteServer));
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("Unhandled exception in DownloadFiles({0}, {1}, {2})", pvdId, version, string.Join(", ", pathList)), ex);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.Other));
            }
        }

        /// <summary>
        /// Returns true as soon as any requested file, or any file under a requested directory, has
        /// non-null EfsUsers; otherwise false.
        /// </summary>
        public bool CheckEFS(User user, PvdId pvdId, ImageVersion version, string[] pathList)
        {
            logger.DebugFormat("CheckEFS - cvd: {0}, version: {1}, path: {2}, user: {3}", pvdId, version, string.Join(", ", pathList), user);
            bool isEncrypted = false;
            try
            {
                var cvdAccessInfo = validator.ValidateCvdIsWebAccessible(user, pvdId, CvdAccessType.File, ServerEventMajorCode.EfsBrowse);
                AuditCvdAccess(user, cvdAccessInfo);
                foreach (var path in pathList)
                {
                    try
                    {
                        var entryType  = cvdExplorer.GetEntryType(cvdAccessInfo, version, path);
                        // Any entry that is not a file, including unexpected types, goes to the
                        // traversal branch, unlike DownloadFiles which only traverses directories.
                        if (entryType == EntryType.File)
                        {
                            var fileInfo = cvdExplorer.GetFileInfo(cvdAccessInfo, version, path);
                            if (fileInfo.EfsUsers != null)
                            {
                                isEncrypted = true;
                            }
                        }
                        else
                        {
                            // The filter returns the captured isEncrypted flag. Once a file is
                            // found, the current level stops, and each enclosing level's next
                            // filter call also returns true, so the whole recursion unwinds.
                            TraverseDirectoryContents(cvdAccessInfo, version, path, (parentDir, elementInfo) =>
                            {
                                var fullElementPath = PathUtils.FullPath(parentDir,
                                                                         elementInfo.Name);
                                var fileInfo = elementInfo as ManagementFileInfo;
                                if (fileInfo != null && fileInfo.EfsUsers != null)
                                {
                                    isEncrypted = true;
                                }
                                return isEncrypted;
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionUtils.IsExceptionFatal(ex))
                        {
                            throw;
                        }
                        // Errors on a path are swallowed after logging, so a path that cannot be
                        // checked counts as not encrypted.
                        logger.Warn(string.Format("Unhandled exception in checking EFS for ({0}, {1}, {2})", pvdId, version, path), ex);
                    }
                    // Stops scanning further paths once one is found encrypted.
                    if (isEncrypted)
                    {
                        break;
                    }
                }
                return isEncrypted;
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                throw;
            }
            catch (RemoteStorageException)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.ReadingFromRemoteServer));
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("Unhandled exception in DownloadFiles({0}, {1}, {2})", pvdId, version, string.Join(", ", pathList)), ex);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(pvdId, (ServerEventMajorCode)EventsCodes.MajorCode.WebDownload, (ServerEventMinorCode)EventsCodes.MinorCode.Web.Other));
            }
            
        }

        /// <summary>
        /// Admins always get a session and an admin-login audit. Other users need the
        /// enableWebAccess setting, read on each call and false when absent, and get no session.
        /// </summary>
        public void Login(User user)
        {
            try
            {
                if (user.AdminMode)
                {
                    logger.DebugFormat("Admin login - user: {0}", user);
                    sessionManager.CreateSession(user);
                    auditEventGenerator.AuditWebAdminLogin();
                }
                else
                {
                    if (!ConfigEnvironment.GetConfigBool("enableWebAccess", false))
                    {
                        throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode((ServerEventMajorCode)EventsCodes.MajorCode.Unknown, (ServerEventMinorCode)EventsCodes.MinorCode.Unknown.WebConsoleDisabled));
                    }
                    logger.DebugFormat("Login - user: {0}", user);
                    auditEventGenerator.AuditWebLogin();
                }
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("Unhandled exception in Login({0})", user), ex);
                // This fault carries no CVD id, because login is not tied to one.
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(null, (ServerEventMajorCode)EventsCodes.MajorCode.Unknown, (ServerEventMinorCode)EventsCodes.MinorCode.Unknown.LoginFailed));
            }
        }

        /// <summary>
        /// Only logs; it does not remove the admin session, so that session's ActiveCvds set is not
        /// cleared here.
        /// </summary>
        public void Logout(User user)
        {
            logger.DebugFormat("Logout {0}", user);
        }

        /// <summary>
        /// Sends audit for cvd acceess from Admin web.
        /// When cvd is accessed from admin web, an audit is sent only once
        /// </summary>
        private void AuditCvdAccess(User user, CvdAccessInfo cvdAccessInfo)
        {
            // Normal users are never audited here; only admin requests touch the session.
            if (user.AdminMode)
            {
                // Create or find session
                Session session = sessionManager.FindOrCreateSession(user);

                // The lock serialises concurrent requests of the same admin session on the shared
                // set. The audit fires only when Add reports a newly added id, so a second access
                // to the same CVD in that session sends nothing.
                lock (session.ActiveCvds)
                {
                    if (session.ActiveCvds.Add(cvdAccessInfo.Cvd.PvdId))
                    {
                        auditEventGenerator.AuditWebAdminAccessCvd(cvdAccessInfo.Cvd);
                    }
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison with the server version's ToString(). A null argument
        /// throws NullReferenceException, which is not caught.
        /// </summary>
        public bool EnsureSameVersion(string proxyVersionSupplied)
        {
            logger.DebugFormat("Checking for same version, client version: {0}", proxyVersionSupplied);

            return proxyVersionSupplied.Equals(VersionUtils.GetServerVersion().ToString());
        }

        /// <summary>
        /// Idempotent: if the setting is already true, it returns true without writing. Otherwise
        /// it stores "true" and broadcasts a refresh. Any failure is logged and returns false
        /// instead of raising a fault.
        /// </summary>
        public bool EnableWebAccess()
        {
            logger.DebugFormat("Request to enable Web Access by installer");

            if (ConfigEnvironment.GetConfigBool("enableWebAccess", false))
            {
                logger.DebugFormat("Web Access is already enabled");

                return true;
            }

            try
            {
                storage.RunUpdate(session =>
                    {
                        managementStorageOperations.SetConfigParam(session, "enableWebAccess", "true");
                    }
                );

                // If the broadcast throws after the update, the setting is already stored but the
                // method still returns false.
                configRefresher.BroadcastRefreshMessage();

                logger.DebugFormat("Web Access has been successfully enabled");

                return true;
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to enable Web Access", ex);

                return false;
            }
        }

        /// <summary>
        /// Copies id, name, last upload time, byte count and the archive flag into each item,
        /// keeping the storage order.
        /// </summary>
        private static IList<ExplorerCvdInfo> ToExplorerCvdInfo(IEnumerable<Pvd> pvds)
        {
            return pvds.Select(pvd => new ExplorerCvdInfo(pvd.PvdId.Id, pvd.Name, pvd.LastUploadTime, pvd.PvdByteCount, IsArchiveCvd(pvd))).ToList();
        }

        private static bool IsArchiveCvd(Pvd pvd)
        {
            // A CVD without a Container counts as an archive CVD; the same condition makes
            // GetTimeZone fall back to the server's local zone.
            return pvd.Container == null;
        }

        /// <summary>
        /// Converts each element's Modified time in place, then sorts elements into files and
        /// directories. Any non-file element is cast to ManagementDirectoryInfo, so another subtype
        /// would throw InvalidCastException, which the caller reports as Other.
        /// </summary>
        private static DirectoryContents BuildDirectoryContents(CvdAccessInfo cvdAccessInfo, DirContentsWithArchiveInfo entries)
        {
            Pvd cvd = cvdAccessInfo.Cvd;
            TimeZoneInfo timeZone = GetTimeZone(cvd);
            var directoryContents = new DirectoryContents
            {
                Cvd = new ShortCvdInfo {Id = cvd.PvdId.Id, Name = cvd.Name},
                Directories = new List<ManagementDirectoryInfo>(),
                Files = new List<ManagementFileInfo>(),
                TimeZoneId = timeZone.Id,
                ContentTime = CalculateContentTime(cvd, entries.ArchiveInfo, timeZone),
                Version = entries.ArchiveInfo?.Version,
                AllCvds = BuildShortCvdInfos(cvdAccessInfo.AllCvds)
            };

            foreach (var fileSystemElement in entries.Contents)
            {
                fileSystemElement.Modified = TimeZoneInfo.ConvertTimeFromUtc(fileSystemElement.Modified, timeZone);
                if (fileSystemElement is ManagementFileInfo fileInfo)
                {
                    directoryContents.Files.Add(fileInfo);
                }
                else
                {
                    directoryContents.Directories.Add((ManagementDirectoryInfo) fileSystemElement);
                }
            }
            return directoryContents;
        }

        /// <summary>
        /// An archive's own time takes priority. Otherwise the last upload time is used, and with
        /// no upload at all the result is null rather than a default date.
        /// </summary>
        private static DateTime? CalculateContentTime(Pvd cvd, ArchiveInfo archiveInfo, TimeZoneInfo timeZone)
        {
            if (archiveInfo == null)
            {
                return cvd.LastUploadTime.HasValue ? TimeZoneInfo.ConvertTimeFromUtc((DateTime) cvd.LastUploadTime, timeZone) : (DateTime?) null;
            }
            return TimeZoneInfo.ConvertTimeFromUtc(archiveInfo.ArchiveTime, timeZone);
        }

        /// <summary>
        /// Version comes from MachineVersion, and ContentTime is always the last upload time, never
        /// an archive time.
        /// </summary>
        private static FullCvdInfo BuildFullCvdInfo(CvdAccessInfo cvdAccessInfo, IList<ExtendedArchiveInfo> archives)
        {
            Pvd cvd = cvdAccessInfo.Cvd;
            TimeZoneInfo timeZone = GetTimeZone(cvd);

            var fullCvdInfo = new FullCvdInfo
            {
                Cvd = new ShortCvdInfo {Id = cvd.PvdId.Id, Name = cvd.Name},
                TimeZoneId = timeZone.Id,
                ContentTime = cvd.LastUploadTime.HasValue ? TimeZoneInfo.ConvertTimeFromUtc((DateTime) cvd.LastUploadTime, timeZone) : (DateTime?) null,
                Version = cvd.MachineVersion,
                Size = cvd.PvdByteCount,
                Archives = archives,
                AllCvds = BuildShortCvdInfos(cvdAccessInfo.AllCvds)
            };
            // FixTimes receives the same list object that was passed in, so the caller's archive
            // list is also left holding converted times.
            TimeZoneUtil.FixTimes(fullCvdInfo.Archives, timeZone);

            return fullCvdInfo;
        }

        private static IList<ShortCvdInfo> BuildShortCvdInfos(IEnumerable<Pvd> allCvds)
        {
            return allCvds.Select(cvd => new ShortCvdInfo {Id = cvd.PvdId.Id, Name = cvd.Name}).ToList();
        }

        /// <summary>
        /// Removes the volume part, then puts a colon after the first character: a cleaned
        /// "C\Users\x.txt" becomes "C:\Users\x.txt". An empty cleaned path makes cleanPath[0] throw
        /// IndexOutOfRangeException.
        /// </summary>
        private static string FixFullPath(string path)
        {
            var cleanPath = StringUtils.CleanVolumeFromPath(path);
            StringBuilder sb = new StringBuilder();
            sb.Append(cleanPath[0]).Append(':').Append(cleanPath.Substring(1));
            return sb.ToString();
        }

        private static TimeZoneInfo GetTimeZone(Pvd cvd)
        {
            // A containerised CVD uses the zone derived from its container's Characteristics;
            // otherwise the server's local zone applies.
            if (cvd.Container != null)
            {
                return TimeZoneUtil.GetTimeZone(cvd.Container.Characteristics);
            }

            return TimeZoneInfo.Local;
        }

        /// <summary>
        /// Used as a fold starting from null. With one side null, it returns the DirName of the
        /// other. For example, if Split yields [C, Users, a] and [C, Users, b, y.txt], the loop
        /// stops at i = 2 and the result is "C\Users".
        /// </summary>
        private static string GetCommonParent(string filePath1, string filePath2)
        {
            if (filePath1 == null && filePath2 == null)
            {
                return null;
            }

            if (filePath1 == null)
            {
                return PathUtils.DirName(filePath2);
            }

            if (filePath2 == null)
            {
                return PathUtils.DirName(filePath1);
            }

            var parts1 = PathUtils.Split(filePath1);
            var parts2 = PathUtils.Split(filePath2);
            var len = Math.Min(parts1.Length, parts2.Length);

            int i = 0;
            for(i = 0; i < len; i++)
            {
                // Components are compared without regard to case, and the result keeps the casing
                // of filePath1.
                if (!StringUtils.EqualsIgnoreCase(parts1[i], parts2[i]))
                {
                    break;
                }
            }

            // Paths that differ in their first component share no parent, which yields "" rather
            // than null.
            if (i == 0)
            {
                return "";
            }

            return string.Join("\\", parts1, 0, i);
        }

        /// <summary>
        /// Returning true makes the traversal stop listing the current directory and skip
        /// descending into that element.
        /// </summary>
        private delegate bool TraverseFilter(string parentDir, ManagementFileSystemElementInfo element);

        /// <summary>
        /// Walks depth-first, with one GetDirectoryContents call per directory. The filter sees
        /// each element before its children, and recursion depth equals directory nesting depth.
        /// </summary>
        private void TraverseDirectoryContents(CvdAccessInfo cvdAccessInfo, ImageVersion version, string path, TraverseFilter filter)
        {
            var dirContents = cvdExplorer.GetDirectoryContents(cvdAccessInfo, version, path);
            foreach (var node in dirContents.Contents)
            {
                // The filter runs before the directory check, so a true result also skips that
                // element's children and all remaining siblings; enclosing levels then carry on
                // with their own loops.
                if (filter(path, node))
                {
                    return;
                }

                if (node is ManagementDirectoryInfo directoryInfo)
                {
                    var fullChildPath = PathUtils.FullPath(path, node.Name);
                    TraverseDirectoryContents(cvdAccessInfo, version, fullChildPath, filter);
                }
            }
        }

        /// <summary>
        /// This stream is simple stream wrapper that sends a log message when the stream is closed
        /// </summary>
        private class LoggingStreamWrapper : StreamWrapper
        {
            private static readonly ILogger logger = LogFactory.GetLogger(typeof(LoggingStreamWrapper));

            /// <summary>
            /// The path is captured at construction, so the closing log still names the file after
            /// the inner stream is gone.
            /// </summary>
            private readonly string name;

            public LoggingStreamWrapper(IFileStream innerStream) : base(innerStream)
            {
                this.name = innerStream.Path;
            }

            protected override void Dispose(bool disposing)
            {
                // Position is read before base.Dispose, while the inner stream is still open.
                logger.TraceFormat("Closing stream ({0}), position was {1}", name, Position);
                base.Dispose(disposing);
            }
        }
    }
}
