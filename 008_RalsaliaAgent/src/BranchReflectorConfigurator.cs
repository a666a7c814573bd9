/*
 * Reads the branch reflector switches from the config environment and manages the cache directory
 * named BranchReflector under the work dir. A drive counts as default when it is null or equals
 * the work dir's drive letter. On the default drive the cache is a plain directory handled through
 * the agent file system by relative name; on any other drive it sits at the same path on that
 * drive and is reached through a junction. New locations are first built under a name ending in
 * .tmp, so CreateNewCacheLocation must run before MoveToNewCacheLocation renames that entry to its
 * final name.
 */
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using System;
using System.Globalization;
using System.IO;

namespace Ralsalia.Agent
{
    public class BranchReflectorConfigurator : IBranchReflectorConfigurator
    {
        public const string TempSuffix = ".tmp";
        private readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorConfigurator));

        private readonly IFileSystemUtils fileSystemUtils;
        private readonly IFileSystem agentFileSystem;
        private readonly string workDir;

        public BranchReflectorConfigurator(IFileSystemUtils fileSystemUtils, IFileSystem agentFileSystem, string workDir)
        {
            this.fileSystemUtils = fileSystemUtils;
            this.agentFileSystem = agentFileSystem;
            this.workDir = workDir;
        }

        /// <summary>
        /// Both flags come only from the config file and default to false; their setters always
        /// throw InvalidOperationException.
        /// </summary>
        public bool BranchReflectorEnabled
        {
            get
            {
                return ConfigEnvironment.GetConfigBool("enableBranchReflector", false);
            }
            set
            {
                throw new InvalidOperationException("set is not allowed for config-file definitions");
            }
        }

        public bool BranchReflectorPaused
        {
            get
            {
                return ConfigEnvironment.GetConfigBool("pauseBranchReflector", false);
            }
            set
            {
                throw new InvalidOperationException("set is not allowed for config-file definitions");
            }
        }

        /// <summary>
        /// Compares the configured cache drive with the one stored in the previous server
        /// configuration, and treats null and the work dir's own drive as the same default. With
        /// the work dir on C: config null and previous "c" gives false, config null and previous
        /// "D" gives true, config "D" and previous "d" gives false, and config "D" with no previous
        /// value gives true. oldConfiguration must not be null.
        /// </summary>
        public bool ShouldChangeCacheDrive(ServerConfiguration oldConfiguration)
        {
            string configCacheDrive = ConfigEnvironment.GetConfigString("branchReflectorCacheDrive", null);
            string previousCacheDrive = oldConfiguration.GetConfigString("branchReflectorCacheDrive");
            if (IsNullOrDefault(configCacheDrive))
            {
                if (IsNullOrDefault(previousCacheDrive))
                {
                    return false;
                }
                
                return true;
            }

            return !configCacheDrive.Equals(previousCacheDrive, StringComparison.OrdinalIgnoreCase);
        }

        public string AddSuffixDecoration(string path)
        {
            return path + TempSuffix;
        }

        /// <summary>
        /// Prepares the temporary cache location. For the default drive it creates
        /// BranchReflector.tmp only if it is missing, so a repeat call leaves an existing one in
        /// place. For any other drive it creates a junction at the default path plus .tmp that
        /// points to the path on the new drive. An IOException is rethrown as
        /// BranchReflectorCacheException carrying the requested drive.
        /// </summary>
        public void CreateNewCacheLocation(string newCacheDrive)
        {
            string defaultCachePath = StringUtils.ConcatPath(workDir, "BranchReflector");
            // newCacheDrive[0] is read only for a non-default drive. For example, a work dir of
            // C:\W and drive "D" give D:\W\BranchReflector.
            string cachePath = IsNullOrDefault(newCacheDrive)
                ? defaultCachePath
                : PathUtils.ChangeVolumeLetter(defaultCachePath, newCacheDrive[0]);

            try
            {
                if (IsNullOrDefault(newCacheDrive))
                {
                    if (!agentFileSystem.Exists(new FileProperties
                    {
                        path = AddSuffixDecoration("BranchReflector"),
                        type = FileType.DiskOnlyData
                    }))
                    {
                        agentFileSystem.CreateDirectory(new FileProperties
                        {
                            path = AddSuffixDecoration("BranchReflector"),
                            type = FileType.DiskOnlyData
                        });

                        logger.TraceFormat("Created new cache location dir at {0}",
                            AddSuffixDecoration("BranchReflector"));
                    }
                }
                else
                {
                    fileSystemUtils.CreateJunction(AddSuffixDecoration(defaultCachePath), cachePath, true);

                    logger.TraceFormat("Created new cache location juction at {0} to {1}",
                        AddSuffixDecoration(defaultCachePath), cachePath);
                }
            }
            catch (IOException e)
            {
                throw new BranchReflectorCacheException(e, newCacheDrive);
            }
        }

        /// <summary>
        /// Renames the .tmp entry left by CreateNewCacheLocation to BranchReflector; unlike the
        /// other cache methods it does not wrap IOException.
        /// </summary>
        public void MoveToNewCacheLocation()
        {
            agentFileSystem.MoveDir(AddSuffixDecoration("BranchReflector"),
                "BranchReflector");

            logger.TraceFormat("Moved cache location to final destination");
        }

        /// <summary>
        /// A drive matches the default only as a single letter, compared without case. With work
        /// dir C:\W, null and "c" are default, while "D" and "C:" are not.
        /// </summary>
        private bool IsNullOrDefault(string drive)
        {
            return drive == null ||
                StringUtils.GetDriveLetter(workDir).ToString(CultureInfo.InvariantCulture).Equals(drive, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// On the default drive nothing is deleted unless thoroughCleanup is set, and even then
        /// only an existing BranchReflector directory. On another drive, thoroughCleanup first
        /// deletes the junction at the default path, and the directory on that drive is removed in
        /// every case. IOException is rethrown as BranchReflectorCacheException with the drive.
        /// </summary>
        public void RemoveBranchReflectorDir(string cacheDrive, bool thoroughCleanup)
        {
            string defaultCacheDirPath = StringUtils.ConcatPath(workDir,
                "BranchReflector");
            // As in CreateNewCacheLocation, cacheDrive[0] is read only for a non-default drive.
            string cacheDirPath = IsNullOrDefault(cacheDrive)
                ? defaultCacheDirPath
                : PathUtils.ChangeVolumeLetter(defaultCacheDirPath, cacheDrive[0]);
            try
            {
                if (IsNullOrDefault(cacheDrive))
                {
                    if (thoroughCleanup)
                    {
                        if (agentFileSystem.Exists(new FileProperties {path = "BranchReflector",
                                                                        type = FileType.DiskOnlyData}))
                        {
                            agentFileSystem.DeleteDir(new FileProperties { path = "BranchReflector",
                                                                             type = FileType.DiskOnlyData }, true);
                            logger.TraceFormat("Deleted cache at {0}", "BranchReflector");
                        }
                    }
                }
                else
                {
                    if (thoroughCleanup)
                    {
                        fileSystemUtils.DeleteJunction(defaultCacheDirPath);
                        logger.TraceFormat("Deleted junction at {0}", defaultCacheDirPath);
                    }
                    fileSystemUtils.RemoveDir(cacheDirPath);
                    logger.TraceFormat("Deleted cache at {0}", cacheDirPath);
                }
            }
            catch (IOException e)
            {
                throw new BranchReflectorCacheException(e, cacheDrive);
            }
        }
    }
}
