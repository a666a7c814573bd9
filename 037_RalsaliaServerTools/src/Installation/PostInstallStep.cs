/*
 * Runs one post-install setup action against the local admin or RVM API and returns a process exit
 * code. The action is chosen by a command-line switch. Main checks the arguments and stores the
 * switch and its single argument. It then hands control to Run, which opens both API connectors,
 * dispatches the switch to one private action through RunAdminApiAction or RunRvmApiAction, and
 * shuts both connectors in its finally block. Most actions append a fixed file name to the install
 * directory argument and pass that path to the connector. Several of them turn a null or false
 * connector result into an ApplicationException. Exit code 0 means success, 1 a failed action and
 * 2 a usage error.
 */
namespace Ralsalia.Server.Tools.Installation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Ralsalia.Common;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    class PostInstallStep : AdminApiActionRunner
    {
        public const string DefaultPolicyName = "EvteTo Mirage default CVD policy";
        public const string DefaultViewPolicyName = "EvteTo Mirage CVD policy optimized for Horizon View";
        public const string DefaultTrustPointIMPolicyName = "EvteTo TrustPoint default Image Management policy";
        public const string DefaultTrustPointPolicyName = "EvteTo TrustPoint default CVD policy";

        /// <summary>
        /// Holds args[0] exactly as given; Run matches it case-sensitively against the switch
        /// names.
        /// </summary>
        private string switchParameter;
        /// <summary>
        /// Holds args[1] with one trailing '?' removed, or a fixed non-empty string for the RVM
        /// switch, which takes no argument.
        /// </summary>
        private string parameter;

        /// <summary>
        /// All three properties return the same field, so which meaning applies depends on the
        /// switch: with -AddDefaultLicense it is a license file path, with -AddDefaultSerial a key.
        /// File names are appended directly to the install directory, so it must end with a
        /// separator: "C:\Server\" gives "C:\Server\BIRules.xml", while "C:\Server" would give
        /// "C:\ServerBIRules.xml".
        /// </summary>
        private string ServerInstallDir { get { return this.parameter; } }
        private string LicensePath { get { return this.parameter; } }
        private string Serial { get { return this.parameter; } }

        /// <summary>
        /// Private because only Main creates an instance; the base runner is given "localhost" as
        /// its target.
        /// </summary>
        private PostInstallStep() : base("localhost") { }

        private void AddDefaultLicense()
        {
            // A null result from the connector is treated as failure and becomes an
            // ApplicationException.
            var license = this.adminApiConnector.UpdateLicense(this.LicensePath);
            if (license == null)
            {
                throw new ApplicationException("Failed to add EvteTo Mirage default license");
            }
        }

        private void AddDefaultSerial()
        {
            var serial = this.adminApiConnector.UpdateLicenseSerial(this.Serial);
            if (serial == null)
            {
                throw new ApplicationException("Failed to set EvteTo Mirage license key");
            }
        }

        /// <summary>
        /// Registers BIRules.xml from the install directory under the name "&lt;brand&gt; default
        /// rules". It then passes the id returned by AddBIRules to SetDefaultBiRules, so the upload
        /// must come first.
        /// </summary>
        private void AddDefaultLayerRules(string brand)
        {
            var path = string.Format("{0}BIRules.xml", this.ServerInstallDir);
            var id = this.adminApiConnector.AddBIRules(path, string.Format("{0} default rules", brand));
            this.adminApiConnector.SetDefaultBiRules(id);
        }

        private void AddLayerRules()
        {
            this.AddDefaultLayerRules("EvteTo Mirage");
        }

        private void AddTrustPointLayerRules()
        {
            this.AddDefaultLayerRules("EvteTo TrustPoint");
        }

        /// <summary>
        /// Adds the same deserialized policy twice: first as read from CvdPolicy.xml under
        /// DefaultPolicyName, then, after AddViewConfig has changed it, under
        /// DefaultViewPolicyName.
        /// </summary>
        private void AddDefaultPolicy()
        {
            var policy = this.addPolicyFromFile(DefaultPolicyName, string.Format("{0}CvdPolicy.xml", this.ServerInstallDir));

            this.AddViewConfig(policy);
            this.adminApiConnector.AddPolicyObject(policy, DefaultViewPolicyName);
        }

        private void AddTrustpointDefaultPolicy()
        {
            var imPolicy = this.addPolicyFromFile(DefaultTrustPointIMPolicyName, string.Format("{0}TrustPointPolicy.xml", this.ServerInstallDir));
            this.AddViewConfig(imPolicy);
            
            // The second policy also comes from CvdPolicy.xml but is added unchanged under the
            // TrustPoint CVD name; its return value is not used.
            this.addPolicyFromFile(DefaultTrustPointPolicyName, string.Format("{0}CvdPolicy.xml", this.ServerInstallDir));
        }

        /// <summary>
        /// Reads the file through the connector's GetObjectBuffer, deserializes the XML into a
        /// DesktopPolicy and registers it under policyName. It returns the object so callers can
        /// change it and add it again. A null buffer stops the step with an ApplicationException
        /// that names the policy.
        /// </summary>
        private DesktopPolicy addPolicyFromFile(string policyName, string fileName)
        {
            var policyFile = this.adminApiConnector.GetObjectBuffer(fileName);
            if (policyFile == null)
            {
                throw new ApplicationException(string.Format("Failed to add {0}: no policy file", policyName));
            }
            // Wraps the byte buffer in a MemoryStream and StreamReader because
            // XmlDeserializeObject reads from a text reader.
            var textReader = new StreamReader(new MemoryStream(policyFile));
            var policy = XmlUtils.XmlDeserializeObject<DesktopPolicy>(textReader);

            this.adminApiConnector.AddPolicyObject(policy, policyName);

            return policy;
        }

        private void AddDefaultViewPolicyIfNotExists()
        {
            // When a built-in view policy already exists, nothing is read or added, so running
            // this switch again adds no second copy.
            if (this.adminApiConnector.HasBuiltinViewPolicy())
            {
                return;
            }
            var policyFileName = string.Format("{0}CvdPolicy.xml", this.ServerInstallDir);

            var policyFile = this.adminApiConnector.GetObjectBuffer(policyFileName);
            if (policyFile == null)
            {
                throw new ApplicationException("Failed to add EvteTo Mirage default CVD policy for Horizon View: no policy file");
            }
            var textReader = new StreamReader(new MemoryStream(policyFile));
            var policy = XmlUtils.XmlDeserializeObject<DesktopPolicy>(textReader);

            // Unlike AddDefaultPolicy, only the view-configured copy is added here; the plain CVD
            // policy is not registered.
            this.AddViewConfig(policy);
            this.adminApiConnector.AddPolicyObject(policy, DefaultViewPolicyName);
        }

        private void AddDefaultRvmPolicy()
        {
            // Sends a fixed restrictions object to the RVM connector; no install directory file is
            // involved.
            this.rvmApiConnector.AddPolicyObject(RvmDefultRestrictions.DefultRestrictions);
        }

        /// <summary>
        /// Merges the Constants.HorizonViewPolicyConfiguration entries into the policy's config
        /// map, starting from an empty map when Config is null. Existing keys stay unless a
        /// constant has the same key, in which case the constant wins: {A:1, B:2} merged with {B:9,
        /// C:3} gives {A:1, B:9, C:3}.
        /// </summary>
        private void AddViewConfig(DesktopPolicy defaultPolicy)
        {
            IDictionary<string, string> currentConfig = defaultPolicy.Configuration.Config != null ?
                ConfigUtils.ToConfigEntryMap(defaultPolicy.Configuration.Config) :
                new Dictionary<string, string>();

            foreach (var element in Constants.HorizonViewPolicyConfiguration)
            {
                currentConfig[element.Key] = element.Value;
            }

            defaultPolicy.Configuration.Config = ConfigUtils.ToConfigTypeArray(currentConfig);
            // 86,400,000 ms is 24 × 60 × 60 × 1000, so the upload interval is set to 24 hours
            // whatever the file held.
            defaultPolicy.Configuration.UploadChangesIntervalMs = 86400000L;
        }

        private void SetMasterPolicy()
        {
            var fileName = string.Format("{0}MasterPolicy.xml", this.ServerInstallDir);
            // Sends only the path of MasterPolicy.xml; the connector reads the file itself.
            this.adminApiConnector.SetFactoryPolicy(fileName);
        }

        private void AddDefaultMinimalSet()
        {
            var fileName = string.Format("{0}MinimalSet.xml", this.ServerInstallDir);
            // A false result from the connector becomes an ApplicationException; the two methods
            // below follow the same pattern.
            if (!this.adminApiConnector.AddStaticMinimalSet(fileName))
            {
                throw new ApplicationException("Failed to add minimal set");
            }
        }

        private void AddDesktopInstaller()
        {
            var fileName = string.Format("{0}{1}", this.ServerInstallDir, "Ralsalia.Desktop.Install.Bundle.exe");
            if (!this.adminApiConnector.AddDesktopInstaller(fileName))
            {
                throw new ApplicationException("Failed to add desktop installer");
            }
        }

        private void AddCommonFilesList()
        {
            var fileName = string.Format("{0}{1}", this.ServerInstallDir, "CommonFilesList.txt");
            if (!this.adminApiConnector.AddCommonFilesList(fileName))
            {
                throw new ApplicationException("Failed to add common files list");
            }
        }

        private int Run()
        {
            try
            {
                // Both connectors are initialized before the switch is examined, even for an
                // unknown switch or one that uses only one connector.
                this.InitAdminApiConnector();
                this.InitRvmApiConnector();

                switch (this.switchParameter)
                {
                    case "-AddLayerRules":
                        // Each case returns 1 as soon as its runner reports failure; only a case
                        // that completes reaches the return 0 below the switch.
                        if (!RunAdminApiAction(this.AddLayerRules, "Add layer rules"))
                        {
                            return 1;
                        }

                        break;
                    case "-AddTrustPointLayerRules":
                        if (!RunAdminApiAction(this.AddTrustPointLayerRules, "Add layer rules"))
                        {
                            return 1;
                        }

                        break;
                    case "-AddDefaultLicense":
                        if (!RunAdminApiAction(this.AddDefaultLicense, "Add default license"))
                        {
                            return 1;
                        }

                        break;
                    case "-AddDefaultSerial":
                        if (!RunAdminApiAction(this.AddDefaultSerial, "Set license"))
                        {
                            return 1;
                        }

                        break;
                    case "-AddDefaultMinimalSet":
                        if (!RunAdminApiAction(this.AddDefaultMinimalSet, "Add/Update default static set"))
                        {
                            return 1;
                        }

                        break;
                    case "-AddDefaultCvdPolicy":
                        if (!RunAdminApiAction(this.AddDefaultPolicy, "Add default CVD policy"))
                        {
                            return 1;
                        }

                        break;
                    case "-AddDefaultViewPolicyIfNotExists":
                        if (!RunAdminApiAction(this.AddDefaultViewPolicyIfNotExists, "Add default CVD policy for Horizon View"))
                        {
                            return 1;
                        }
                        break;
                    case "-AddDefaultRvmPolicy":
                        if (!RunRvmApiAction(this.AddDefaultRvmPolicy, "Add default Rvm policy"))
                        {
                            return 1;
                        }

                        break;
                    case "-AddDefaultTrustPointPolicy":
                        if (!RunAdminApiAction(this.AddTrustpointDefaultPolicy, "Add default TrustPount policy"))
                        {
                            return 1;
                        }

                        break;
                    case "-AddDesktopInstaller":
                        if (!RunAdminApiAction(this.AddDesktopInstaller, "Add/Update desktop installer"))
                        {
                            return 1;
                        }

                        break;
                    case "-SetMasterPolicy":
                        if (!RunAdminApiAction(this.SetMasterPolicy, "Set master policy"))
                        {
                            return 1;
                        }

                        break;
                    case "-AddCommonFilesList":
                        if (!RunAdminApiAction(this.AddCommonFilesList, "Set master policy"))
                        {
                            return 1;
                        }

                        break;
                    // An unrecognized switch prints usage and returns 2, the same code Main uses
                    // for a bad argument count.
                    default:
                        PrintUsage();
                        return 2;
                }
                return 0;
            }
            finally
            {
                // Runs after every return path in the try block, including the early 1 and 2
                // returns, so both connectors are shut down in each case.
                this.AdminApiConnectorShutdown();
                this.RvmApiConnectorShutdown();
            }
        }

        public static int Main(string[] args)
        {
            // With no arguments, usage is printed. Otherwise exactly two arguments are required
            // unless the switch is -AddDefaultRvmPolicy, which is accepted with any count:
            // "-AddDefaultCvdPolicy" alone fails, "-AddDefaultRvmPolicy" alone passes.
            if (args.Length == 0 || (args.Length != 2 && args[0] != "-AddDefaultRvmPolicy"))
            {
                PrintUsage();
                return 2;
            }

            PostInstallStep pis = new PostInstallStep();
            pis.switchParameter = args[0];
            if (args[0] != "-AddDefaultRvmPolicy")
            {
                pis.parameter = args[1];
            }
            else
            {
                // Keeps parameter non-null and non-empty so the trailing-character check below can
                // index it.
                pis.parameter = "parameter";
            }

            // Drops one trailing '?': "C:\Server\?" becomes "C:\Server\". An empty argument makes
            // the index -1, and the indexing throws before Run is called.
            int length = pis.parameter.Length -1;
            if (pis.parameter[length] == '?')
            {
                pis.parameter = pis.parameter.Remove(length);
            }

            Console.WriteLine("PostInstallStep called with argument: {0} and path: {1}", args[0], pis.parameter);
            return pis.Run();
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} -AddLayerRules                    <server install dir>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddTrustPointLayerRules                    <server install dir>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddDefaultLicense                    <licenseFile>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddDefaultSerial                     <serial key>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddDefaultMinimalSet                 <server install dir>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddDefaultCvdPolicy                  <server install dir>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddDefaultViewPolicyIfNotExists      <server install dir>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddDefaultRvmPolicy", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddDefaultTrustPointPolicy           <server install dir>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddDesktopInstaller                  <server install dir>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -AddCommonFilesList                   <server install dir>", typeof(PostInstallStep).Name);
            Console.WriteLine("       {0} -SetMasterPolicy                      <server install dir>", typeof(PostInstallStep).Name);
        }
    }
}
