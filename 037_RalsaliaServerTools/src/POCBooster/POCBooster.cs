/*
 * Prepares a management server for a quick proof-of-concept run by switching three server
 * configuration flags through the admin API. Unless the run is a revert, it also adds a new policy
 * derived from an existing one. Main builds an instance that holds the arguments; Go parses them,
 * opens the proxy, sets the flags and then creates the policy. Usage errors print the usage text,
 * and other exceptions print the exception; both return 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Admin;

namespace Ralsalia.Server.Tools.POCBooster
{
    [PublicTool]
    class POCBooster
    {
        string[] args;
        string managementAddress;
        IAdminApiProxy adminApi;

        bool revert;

        /// <summary>
        /// Returns 0 only when Go finishes without throwing.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                new POCBooster() { args = args }.Go();
                return 0;
            }
            catch (UsageException)
            {
                Usage();
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return 1;
            }
        }

        void Go()
        {
            ParseArgs();

            adminApi = new AdminApiProxy(NetUtils.ConstructMgmtAddress(managementAddress));
            // The revert flag is passed as the value: a normal run sets all three flags to false,
            // while -revert sets them back to true.
            SetServerConfig(revert);

            // Reverting only restores the flags and does not remove a policy created by an earlier
            // run.
            if (!revert)
            {
                CreateUploadPolicy();
            }
        }

        private void SetServerConfig(bool value)
        {
            string setTo = value ? "true" : "false";
            Dictionary<string, string> config = new Dictionary<string, string>()
            {
                {"useClientChunkStoreCache", setTo},
                {"useServerChunkStoreCache", setTo},
                {"useLzCompression", setTo},
            };

            // Each returned problem is printed, but problems do not change the exit code.
            var problemsSetting = ((IAdminApi)adminApi).SetConfigParams(config);
            foreach (var prob in problemsSetting)
            {
                Console.WriteLine(prob);
            }
        }

        private void CreateUploadPolicy()
        {
            // The source policy is the one with identifier 1 at image version 1.0.
            var policy = ((IAdminApi)adminApi).GetPolicyContent(new PolicyIdentifier(1, new ImageVersion(1, 0)));
            var newPolicy = CreatePocPolicy(policy);

            ((IAdminApi)adminApi).AddPolicy(newPolicy, "POC Policy", "Client sleep, client throttling and network compression disabled");
            Console.WriteLine("Created POC Upload Policy");
        }

        static Ralsalia.Common.SerializedObjects.DesktopPolicy CreatePocPolicy(Ralsalia.Common.SerializedObjects.DesktopPolicy defaultPolicy)
        {
            // newPolicy refers to the same object as defaultPolicy, so the fetched policy itself
            // is modified and then returned.
            var newPolicy = defaultPolicy;

            // A null Config array starts as an empty list; entries are appended, not merged, so a
            // name that is already present keeps its old entry beside the new one.
            var configs = (newPolicy.Configuration.Config == null ? new List<ConfigurationType>() : newPolicy.Configuration.Config.ToList());
            configs.Add(new ConfigurationType() { Name = "preventSleepOnRefMachineUpload", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnRestore", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnRestoreUserData", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnMigration", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnRebase", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnStreaming", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnSetDriverLibrary", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnPendingRebootStreaming", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnSysreport", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnDownloadImage", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnIgnition", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnUpload", Value = "true" });
            configs.Add(new ConfigurationType() { Name = "preventSleepOnProvisioning", Value = "true" });

            // disable client throttling
            configs.Add(new ConfigurationType() { Name = "throttlingMode", Value = "0" });

            newPolicy.Configuration.Config = configs.ToArray();
            return defaultPolicy;
        }

        void ParseArgs()
        {
            revert = false;
            // Exactly one or two arguments are accepted, and a second one must equal -revert
            // ignoring case; otherwise a UsageException with an empty message is thrown.
            if (args.Length != 1 && args.Length != 2)
            {
                throw new UsageException("");
            }

            if (args.Length == 2)
            {
                if (string.Compare(args[1], "-revert", ignoreCase: true) == 0)
                {
                    revert = true;
                }
                else
                {
                    throw new UsageException("");
                }
            }
            managementAddress = args[0];
        }

        static void Usage()
        {
            Console.WriteLine("This tools is used to speed up POCs. It assumes a LAN environment.");
            Console.WriteLine("Disables the LZ compression and Chuck Store Cache, and prevents sleep of devices on all EvteTo Mirage operations");
            Console.WriteLine("Usage:");
            Console.WriteLine("\t{0} [Management address]", typeof(POCBooster).Name);
            Console.WriteLine("\t{0} [Management address] -revert", typeof(POCBooster).Name);
        }
    }

    /// <summary>
    /// Carries only a message; Main in this class catches it to print usage.
    /// </summary>
    public class UsageException : Exception
    {
        public UsageException(string message)
            : base(message)
        {
        }
    }
}
