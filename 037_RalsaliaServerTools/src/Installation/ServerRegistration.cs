/*
 * Command-line tool that registers or unregisters this host as a server node in a cluster
 * database, shows or deletes the locally stored node GUID, and checks this build's version against
 * the one the management side records. Main lowercases the first argument to choose the mode and
 * parses the second as the registration type, and each mode then builds its own objects. The node
 * GUID and an active flag are reached through ServerNodeGuidProvider over the local storage
 * folder. Registration writes the node's transport, port, version and certificate names to the
 * database, and only then marks the node active; unregistering clears the flag only after the
 * registrar call succeeds.
 */
using System;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Registration;
using Ralsalia.Server.Tools.Integrity;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>Registration tool for server cluster</summary>
    public class ServerRegistration
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = 1;
        private const int ExitCodeUsage = 2;
        /// <summary>
        /// Every mode needs at least the action and the registration type, which is why Main can
        /// read args[1] before checking the mode.
        /// </summary>
        private const int MinimumArgumentsCount = 2;

        /// <summary>
        /// Positions used as indexes into args: Action 0, RegistrationType 1, DbServer 2, DbCatalog
        /// 3, ServerPort 4, IsSslEnabled 5, then 6, 7 and 8 for the optional ones, with
        /// MaxArguments 9 as the largest argument count.
        /// </summary>
        private enum ProgramArguments
        {
            Action,
            RegistrationType,
            // Registration related params
            DbServer,
            DbCatalog,
            ServerPort,
            IsSslEnabled,
            // Optional Registration related params
            CertSubjectOrGuidOutputOnly,
            CertIssuer,
            GuidOutput,
            // size of array
            MaxArguments
        };

        private enum RegistrationType
        {
            Unknown,
            Management,
            Server
        };

        /// <summary>
        /// Folder that holds the GUID file for this run, set once by the constructor.
        /// </summary>
        readonly string localStoragePath;

        /// <summary>Tool entry point</summary>
        /// <param name="args">Tool Arguments</param>
        /// <returns>Tool exit code</returns>
        public static int Main(string[] args)
        {
            if (args.Length < MinimumArgumentsCount)
            {
                PrintUsage();
                return ExitCodeUsage;
            }

            // Only the mode is lowercased; the registration type is matched case-sensitively by
            // GetRegistrationType.
            var mode = args[0].ToLower();

            var registrationType = GetRegistrationType(args[1]);

            switch (mode)
            {
                // An unknown registration type returns 1 here without printing usage, unlike
                // -unregister, which prints usage and returns 2.
                case "-loglocalguid":
                    if (registrationType == RegistrationType.Server || registrationType == RegistrationType.Management)
                    {
                        string storagePath = GetLocalStorageFolder(registrationType);
                        LogLocalGuid(storagePath);
                        return ExitCodeSuccess;
                    }
                    else
                    {
                        return ExitCodeFailure;
                    }

                case "-forget":
                    if (registrationType == RegistrationType.Server || registrationType == RegistrationType.Management)
                    {
                        string storagePath = GetLocalStorageFolder(registrationType);
                        DeleteGuid(storagePath);
                        return ExitCodeSuccess;
                    }
                    else
                    {
                        return ExitCodeFailure;
                    }

                case "-register":
                    return ProcessRegister(args);

                case "-unregister":
                    return ProcessUnregister(args);

                case "-checkversion":
                    return ProcessCheckVersion(args);

                default:
                    Console.WriteLine("Unknown command {0}", mode);
                    return ExitCodeFailure;
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Registers or unregisters this host with a cluster");
            Console.WriteLine("Usage: {0} -register -server <db-server> <db-catalog> <server-port> <is-ssl-enabled> [cert-subject] [cert-issuer] [guid output]", typeof(ServerRegistration).Name);
            Console.WriteLine("       {0} -unregister <-server | -mgmt>", typeof(ServerRegistration).Name);
            Console.WriteLine("       {0} -forget <-server | -mgmt> ", typeof(ServerRegistration).Name);
            Console.WriteLine("       {0} -logLocalGuid <-server | -mgmt>", typeof(ServerRegistration).Name);
            Console.WriteLine("       {0} -checkVersion -server <db-server> <db-catalog>", typeof(ServerRegistration).Name);
        }

       
        /// <summary>
        /// Compares this build's server version with the systemVersion config string, then runs a
        /// server node list query as a probe. A mismatch by itself is only printed. The tool
        /// returns 1 only when there is a mismatch and the query also throws an NHibernate
        /// ADOException; an ADOException without a mismatch is swallowed and the result is still 0.
        /// </summary>
        private static int ProcessCheckVersion(string[] args)
        {
            // Read database details from arguments
            var dbServer = args[(int)ProgramArguments.DbServer];
            var dbCatalog = args[(int)ProgramArguments.DbCatalog];

            var storage = ToolsCommonUtils.GetStorage(dbServer, dbCatalog);
            DatabaseOnlyEnvironment databaseEnvironment = CreateInstallServerEnvironment(storage);

            string myVersion = VersionUtils.GetServerVersion().ToString();

            bool versionMismatchDetected = false;

            string mgmtVersion = ConfigEnvironment.GetConfigString("systemVersion");

            // The versions are compared as strings ignoring case, so a difference in any part of
            // the version string counts as a mismatch.
            if (!StringUtils.EqualsIgnoreCase(myVersion, mgmtVersion))
            {
                Console.WriteLine("Version mismatch detected between server service and management service, server: {0}, management: {1}", myVersion, mgmtVersion);
                versionMismatchDetected = true;
            }

            try
            {
                storage.RunQuery(s => databaseEnvironment.CommonStorageOperations.GetServerNodeList(s));
            }
            catch (NHibernate.ADOException)
            {
                if (versionMismatchDetected)
                {
                    Console.WriteLine("There is a version mismatch between the Mirage Server and the Mirage Management Server. You need to upgrade the Management Server before upgradeing the Server.");
                    return ExitCodeFailure;
                }
            }

            return ExitCodeSuccess;
        }

        /// <summary>
        /// Validates the argument layout, then registers through an instance bound to the server
        /// storage folder. Each failed check throws UsageException, so the single catch prints
        /// usage and returns 2.
        /// </summary>
        private static int ProcessRegister(string[] args)
        {
            try
            {

                // Requires at least six arguments, up to the SSL flag at index 5.
                AssertCorrectUsage(args.Length > (int)ProgramArguments.IsSslEnabled);

                string guidOutputLocation = null;

                RegistrationType serverType = GetRegistrationType(args[(int)ProgramArguments.RegistrationType]);

                string dbServer = args[(int)ProgramArguments.DbServer];

                string dbCatalog = args[(int)ProgramArguments.DbCatalog];

                // Verify valid port number
                int port;
                bool validPortNumber = Int32.TryParse(args[(int)ProgramArguments.ServerPort], out port);

                // Verify valid SSL arg
                bool sslEnabled;
                bool validSslParam = Boolean.TryParse(args[(int)ProgramArguments.IsSslEnabled], out sslEnabled);

                string certificateSubjectName = null;
                string certificateIssuerName = null;

                // Checked after both parses, so a bad port, a bad SSL flag or any type other than
                // -server gives usage; management nodes cannot be registered this way.
                AssertCorrectUsage(validPortNumber && validSslParam && serverType == RegistrationType.Server);

                // With SSL on, the argument count must be 8 or 9, and anything else throws
                // UsageException. With SSL off, only a count of 7 makes args[6] the GUID output
                // location; any other count leaves it null without a usage error.
                if (sslEnabled)
                {
                    // Cert name / GUID is mandatory for SSL
                    AssertCorrectUsage(args.Length == ((int)ProgramArguments.GuidOutput) || (args.Length == ((int)ProgramArguments.MaxArguments)));
                    // Example: -register -server db1 cat1 443 true CN=host CA has eight arguments,
                    // so the subject is args[6], the issuer is args[7] and no GUID copy is
                    // written; a ninth argument would become the copy location.
                    certificateSubjectName = args[(int)ProgramArguments.CertSubjectOrGuidOutputOnly];
                    certificateIssuerName = args[(int)ProgramArguments.CertIssuer];
                    guidOutputLocation = (args.Length == ((int)ProgramArguments.MaxArguments)) ?  args[(int)ProgramArguments.GuidOutput] : null;
                }
                else
                {
                    // Shift arguments by two, since cert infomration is not passed
                    guidOutputLocation = args.Length == (int)ProgramArguments.MaxArguments - 2 ? args[((int)ProgramArguments.CertSubjectOrGuidOutputOnly)] : null;
                }

                string localStorage = GetLocalStorageFolder(serverType);

                var registrar = new ServerRegistration(localStorage);
                return registrar.RegisterServer(dbServer, dbCatalog, guidOutputLocation, port, sslEnabled, certificateSubjectName, certificateIssuerName);
            }
            catch (UsageException)
            {
                PrintUsage();
                return ExitCodeUsage;
            }
        }

        /// <summary>
        /// Throws UsageException with an empty message when the condition is false, so each usage
        /// rule can be written as one boolean.
        /// </summary>
        private static void AssertCorrectUsage(bool assert)
        {
            if (!assert)
            {
                throw new UsageException(string.Empty);
            }
        }

        /// <summary>
        /// Takes exactly the action and the type, with no database arguments. UnregisterServer only
        /// prints a missing local GUID or a registrar failure, so those cases still end with exit
        /// code 0.
        /// </summary>
        private static int ProcessUnregister(string[] args)
        {
            if (args.Length != 2)
            {
                PrintUsage();
                return ExitCodeUsage;
            }

            RegistrationType serverType = GetRegistrationType(args[(int)ProgramArguments.RegistrationType]);
            if (serverType == RegistrationType.Unknown)
            {
                PrintUsage();
                return ExitCodeUsage;
            }

            try
            {
                string localStorage = GetLocalStorageFolder(serverType);

                var registrar = new ServerRegistration(localStorage);

                // Cleanup is requested only for the server type; unregistering a management node
                // passes false.
                if (serverType == RegistrationType.Server)
                {
                    Console.WriteLine("GUID belongs to Server Service");
                    registrar.UnregisterServer(true);
                }
                else
                {
                    Console.WriteLine("GUID belongs to Management Service");
                    registrar.UnregisterServer(false);
                }

                return ExitCodeSuccess;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Unregister Procedure failed. {0}", exception);
                return ExitCodeFailure;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match in which -mgmt and -management are synonyms. Anything else
        /// is Unknown, which every caller except -checkversion rejects.
        /// </summary>
        private static RegistrationType GetRegistrationType(string typeName)
        {
            switch (typeName)
            {
                case "-server":
                    return RegistrationType.Server;

                case "-mgmt":
                case "-management":
                    return RegistrationType.Management;

                default:
                    return RegistrationType.Unknown;
            }
        }

        /// <summary>
        /// Builds the path under the common application data folder. Any type other than Server,
        /// Unknown included, maps to the management subfolder, so callers filter out Unknown first.
        /// </summary>
        private static string GetLocalStorageFolder(RegistrationType regType)
        {
            string storage = StaticUtils.GetCommonAppDataFolder();

            string regTypeFolder = regType == RegistrationType.Server ? "Ralsalia Mirage\\Mirage Server" : "Ralsalia Mirage\\Mirage Management Server";

            return StringUtils.ConcatPath(storage, regTypeFolder);
        }

        private ServerRegistration(string localStoragePath)
        {
            Console.WriteLine("Server local storage: " + localStoragePath);

            this.localStoragePath = localStoragePath;
        }

        /// <summary>
        /// A GuidException from reading the stored GUID is reported as no GUID instead of being
        /// propagated; the active flag is only read after the GUID was found.
        /// </summary>
        private static void LogLocalGuid(string localStorage)
        {
            var fileSystem = new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), localStorage);
            IServerNodeGuidProvider provider = new ServerNodeGuidProvider(fileSystem);
            try
            {
                // read locally Guid
                var guid = provider.StoredGuid;
                Console.WriteLine("Server Guid is " + guid);
                if (!provider.Active)
                {
                    Console.WriteLine("Server is not-active");
                }
                else
                {
                    Console.WriteLine("Server is active");
                }
            }
            catch (GuidException)
            {
                Console.WriteLine("Server has no Guid");
            }
        }

        /// <summary>
        /// Deletes only ServerGuid.dat in the storage root; nothing in the database is changed.
        /// </summary>
        private static void DeleteGuid(string localStorage)
        {
            IFileSystem fileSystem = new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), localStorage);
            fileSystem.DeleteFile(new FileProperties() { path = "ServerGuid.dat" });
        }

        /// <summary>
        /// Reuses the stored GUID and re-registers when it can be read. If reading it throws
        /// GuidException, a new GUID is generated, assigned to the provider and registered as new.
        /// The resulting GUID is then copied to guidCopyLocation when one is given, and any
        /// exception becomes exit code 1.
        /// </summary>
        private int RegisterServer(string dbServer, string dbCatalog, string guidCopyLocation, int port, bool isSslEnabled, string certSubject, string certIssuer)
        {
            try
            {
                Console.WriteLine("Registering server to cluster");
                IFileSystem nativeFileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
                IFileSystem fileSystem = new MountedFileSystem(nativeFileSystem, localStoragePath);

                IServerNodeGuidProvider provider = new ServerNodeGuidProvider(fileSystem);
                try
                {
                    // If we already have a GUID, reuse it
                    Console.WriteLine("Found an existing server GUID {0}, reregistering server node", provider.StoredGuid);

                    // StoredGuid is first read in the message line above, so if that read throws
                    // GuidException, this call is skipped and no database work is done in this
                    // branch.
                    RegisterWithGuid(dbServer, dbCatalog, provider, provider.StoredGuid, true, port, isSslEnabled, certSubject, certIssuer);
                }
                catch (GuidException)
                {
                    // The new GUID is assigned to the provider first, and is then read back from
                    // it for registration and for the copy.
                    provider.StoredGuid = Guid.NewGuid();
                    Console.WriteLine("Created a new server GUID: {0}", provider.StoredGuid);

                    RegisterWithGuid(dbServer, dbCatalog, provider, provider.StoredGuid, false, port, isSslEnabled, certSubject, certIssuer);
                }

                // Runs after either branch, so the copy holds the GUID that was just registered.
                StoreGuidCopy(provider.StoredGuid, nativeFileSystem, guidCopyLocation);

                return ExitCodeSuccess;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR - " + e);
                return ExitCodeFailure;
            }
        }

        /// <summary>
        /// Shared by check-version, register and unregister so they all build the same kind of
        /// database-only environment over the given storage.
        /// </summary>
        private static DatabaseOnlyEnvironment CreateInstallServerEnvironment(IStorage storage)
        {
            return new DatabaseOnlyEnvironment(storage, 0, "ToolsEventLogger");
        }
        
        /// <summary>
        /// Registers the node by GUID, then in one update session sets transport, port, version and
        /// certificate names on the node row and saves it. Certificate names are stored only with
        /// SSL and cleared to null otherwise. When this build's version differs from systemVersion,
        /// ignoring case, the node is marked Upgrading. The active flag is set last, so it stays
        /// unset if registration or the update throws.
        /// </summary>
        private static void RegisterWithGuid(string dbServer, string dbCatalog, IServerNodeGuidProvider provider, Guid serverGuid, bool reregister,
                                             int serverBindPort, bool useSslTransport, string certificateSubjectName, string certificateIssuerName)
        {

            string mgmtVersion = ConfigEnvironment.GetConfigString("systemVersion");
            Version myVersion = VersionUtils.GetServerVersion();
            Console.WriteLine("my version {0}", myVersion);

            Console.WriteLine("Registering server (version: {0}) to cluster using management server", myVersion);

            IStorage storage = ToolsCommonUtils.GetStorage(dbServer, dbCatalog);
            DatabaseOnlyEnvironment databaseEnvironment = CreateInstallServerEnvironment(storage);
            var registrar = new ServerRegistrar(databaseEnvironment, new RealNet35Environment());

            // Must run before the update below, which looks the node up by this GUID.
            registrar.RegisterServer(serverGuid, reregister);

            // Trigger upgrade flow if necessary
            storage.RunUpdate(delegate(NHibernate.ISession session)
            {
                var serverNode = databaseEnvironment.CommonStorageOperations.GetServerNodeByGuid(session, serverGuid);

                serverNode.UseSslTransport = useSslTransport;
                serverNode.BindPort = serverBindPort;
                serverNode.Version = myVersion.ToString();
                serverNode.CertificateSubjectName = useSslTransport ? certificateSubjectName : null;
                serverNode.CertificateIssuerName = useSslTransport ? certificateIssuerName : null;

                if (!StringUtils.EqualsIgnoreCase(myVersion.ToString(), mgmtVersion))
                {
                    //set server to 'upgrading'
                    serverNode.Up = ServerNodeStatus.Upgrading;
                }      

                session.Save(serverNode);

            });

            Console.WriteLine("Marking server node as active");
            provider.Active = true;
        }

        /// <summary>
        /// Reads the local GUID and unregisters it through the database even when the node is
        /// marked inactive, which only prints a warning. A GuidException is printed rather than
        /// thrown.
        /// </summary>
        private void UnregisterServer(bool doCleanup)
        {

            try
            {
                Console.WriteLine("Unregistering server from cluster");
                IServerNodeGuidProvider provider = GetGuidProvider();

                Console.WriteLine("Server GUID is " + provider.StoredGuid);
                if (!provider.Active)
                {
                    Console.WriteLine("WARN - unregister server from cluster, GUID exists and it's not-active");
                }

                Console.WriteLine("Unregistering server (via DB)");
                UnregisterViaDb(provider, doCleanup);
            }
            catch (GuidException)
            {
                Console.WriteLine("ERROR - Failed to unregister server - no local Guid was found");
            }
        }

        private IServerNodeGuidProvider GetGuidProvider()
        {
            IFileSystem nativeFileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            IFileSystem fileSystem = new MountedFileSystem(nativeFileSystem, localStoragePath);

            return new ServerNodeGuidProvider(fileSystem);
        }


        /// <summary>
        /// Builds a ServerStorage from its own settings, not from database arguments. The active
        /// flag is cleared only after the registrar call succeeds; any exception is printed and
        /// swallowed, leaving the flag as it was.
        /// </summary>
        private static void UnregisterViaDb(IServerNodeGuidProvider provider, bool doCleanup)
        {
            try
            {
                IStorage storage = new ServerStorage(ToolsCommonUtils.CreateWinEventLogger());
                var registrar = new ServerRegistrar(CreateInstallServerEnvironment(storage), new RealNet35Environment());

                registrar.UnregisterServer(provider.StoredGuid, doCleanup);
                provider.Active = false;
            }
            catch (Exception exception)
            {
                Console.WriteLine("ERROR - Failed to unregister management server");
                Console.WriteLine(exception);
            }
        }


        /// <summary>
        /// Writes the GUID through a provider mounted at location, so the copy has the same file
        /// layout as the local store; a null or empty location skips the copy.
        /// </summary>
        private static void StoreGuidCopy(Guid guid, IFileSystem fileSystem, string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                return;
            }

            Console.WriteLine("Storing GUID copy at {0}", location);

            IServerNodeGuidProvider guidProvider = new ServerNodeGuidProvider(new MountedFileSystem(fileSystem, location));
            guidProvider.StoredGuid = guid;
        }

    }
}
