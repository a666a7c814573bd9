/*
 * Prepares MongoDB settings during installation from an install directory and a boolean flag. Main
 * builds the MongoDB path under the install directory, initializes the management environment and
 * creates a configurer through MongoConfigurerFactory. When the flag parses as true, it only
 * writes the sis2MinimumDiskSpaceOnVolume config parameter as "0" in a storage update. When the
 * flag is false, it updates the local arbiter configuration instead. Exit codes are 0 on success,
 * 1 on any exception and 2 on bad usage.
 */
using System;
using System.IO;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Installation
{
    [Sis2AccessRequired(false)]
    public class PrepareMongoServices
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = 1;
        private const int ExitCodeUsage = 2;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                PrintUsage();
                return ExitCodeUsage;
            }
            try
            {
                // The first argument goes through StringUtils.RemoveTrailingQuestionMark before
                // "MongoDB" is appended, so C:\App becomes C:\App\MongoDB.
                var mongoInstallDir = Path.Combine(StringUtils.RemoveTrailingQuestionMark(args[0]), "MongoDB");
                ToolsEntryPoint.EnsureManagementEnvironmentInitialized(ToolsEntryPoint.DoesToolRequiresSis2Access(typeof(PrepareMongoServices)));

                IMongoConfigurer mongoOperations =
                    new MongoConfigurerFactory().CreateMongoConfigurer(
                        ToolsEntryPoint.CommonEnvironment,
                        new ManagementServiceManager(),
                        mongoInstallDir,
                        new MongoReplsetOperations(mongoInstallDir),
                        null);

                // The flag is parsed only after the environment and configurer are set up, so a
                // bad value still returns 2, but only after that setup has run. Boolean.TryParse
                // accepts "true" or "false" in any letter case.
                bool isSis2;
                if (!Boolean.TryParse(args[1], out isSis2))
                {
                    PrintUsage();
                    return ExitCodeUsage;
                }
                // The true branch returns before the arbiter update, so the two actions never both
                // run.
                if (isSis2)
                {
                    ConfigureSis2VolumeSize(ToolsEntryPoint.CommonEnvironment);
                    return ExitCodeSuccess;
                }

                mongoOperations.UpdateLocalArbiterConfig(mongoInstallDir);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e);
                return ExitCodeFailure;
            }
            return ExitCodeSuccess;
        }


        private static void ConfigureSis2VolumeSize(IServerCommonEnvironment commonEnvironment)
        {
            commonEnvironment.Storage.RunUpdate(session =>
            {
                commonEnvironment.ManagementStorageOperations.SetConfigParam(session, "sis2MinimumDiskSpaceOnVolume", "0");
            });
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <install-dir> <is-management>", typeof(PrepareMongoServices).Name);
        }
    }
}
