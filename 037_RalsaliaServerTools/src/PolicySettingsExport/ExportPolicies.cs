/*
 * Exports the policies returned by the management server's admin API into an XML file. Main parses
 * the -outputFolder and -MirageMgmtIp options into static fields, then builds an instance. That
 * instance connects, collects each listed policy with its content into a PoliciesContainer,
 * serializes it with XmlSerializer and writes ServerPolicies.xml to the output folder. Errors are
 * printed, unless they are fatal or propagateExcpetions appears among the arguments, in which case
 * they are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using NHibernate;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Logger;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Management.Common;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Tools.CommonServerSettingsExport;
using Ralsalia.Server.Tools.Integrity;


namespace Ralsalia.Server.Tools.PolicySettingsExport
{
    [QuietTool]
    [SettingsExport]
    [PublicTool("Configration", "Exporting policies")]
    public class ExportPolicies
    {
        static string paramOutputFolder;
        static string paramMgmtServerAddress;

        private readonly string mgmntIpAddress;
        private readonly string outputFolder;
        private DateTime startTime;

        /// <summary>
        /// Static and reassigned on every Run, so it holds the connection of the most recent
        /// export.
        /// </summary>
        private static IAdminApi adminApi;

        private static string policiesFileName = "ServerPolicies.xml";

        public ExportPolicies(string mgmntIpAddress, string outputFolder)
        {
            this.mgmntIpAddress = mgmntIpAddress;
            this.outputFolder = outputFolder;
            this.startTime = DateTime.Now;
            LogFactory.Init();
            Ralsalia.Common.Logger.Logger.SetContext(typeof(ExportPolicies));
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                PrintUsage();
                return;
            }

            try
            {
                ParseOptions(args);
                RunExportPolicies(paramMgmtServerAddress, paramOutputFolder);

            }
            catch (Exception e)
            {
                // The argument check is an exact, case-sensitive match on the literal
                // propagateExcpetions, and the bare throw keeps the original stack trace.
                if (ExceptionUtils.IsExceptionFatal(e) || args.Contains("propagateExcpetions"))
                {
                    throw;
                }

                Console.WriteLine("\rUnhandled exception during Export Server Config:");
                Console.WriteLine(e);
            }
        }

        private static void RunExportPolicies(string paramMgmtServerAddress, string paramOutputFolder)
        {

            ExportPolicies export = new ExportPolicies(paramMgmtServerAddress, paramOutputFolder);
            export.Run();
        }


        private static IAdminApi ConnectToServer(string mgmtServerAddress)
        {
            return new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));
        }

        private static void ParseOptions(string[] args)
        {
            int i = 0;

            // Parsing stops at the first argument that does not start with a dash, so later
            // options are ignored; an option given last with no value makes args[++i] throw
            // IndexOutOfRangeException, which Main reports like any other error.
            while (i < args.Length)
            {
                string o = args[i];
                if (!o.StartsWith("-"))
                {
                    return;
                }
                switch (o)
                {
                    case "-outputFolder":
                        // The first ++i reads the value that follows the option and the second
                        // moves past it; for "-outputFolder out", i goes from 0 to 1 to 2.
                        paramOutputFolder = args[++i];
                        ++i;
                        break;
                    
                    case "-MirageMgmtIp":
                        paramMgmtServerAddress = args[++i];
                        ++i;
                        break;
                    
                    default:
                        throw new ArgumentException("Unknown option " + o);
                }
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} [options] ", typeof(ExportCommonServerConfig).Name);
            Console.WriteLine("Options: -outputFolder <path> Print output to the file");
            Console.WriteLine("         -MirageMgmtIp <ip>   Provide mgmt server ip");
        }

        private void Run()
        {
            Console.WriteLine("=== Export Policies ===");

            // The proxy is created once per Run and reused for the listing and for every
            // per-policy content call.
            adminApi = ConnectToServer(mgmntIpAddress);
            var policiesContainer = GetPoliciesContainer(adminApi);

            StringBuilder sb = new StringBuilder();
            XmlSerializer serializer = new XmlSerializer(typeof(PoliciesContainer));
            // Serializing into a StringBuilder keeps the whole XML in memory until WriteToFile
            // writes it in one call.
            using (XmlWriter writer = XmlWriter.Create(sb))
            {
                serializer.Serialize(writer, policiesContainer);
                writer.Flush();
            }
            WriteToFile(sb.ToString());
        }

        public static PoliciesContainer GetPoliciesContainer(IAdminApi adminApi)
        {
            // Policies come from a single NextPolicies call with a default PageProperties; only
            // the Elements of that one result are exported, and each needs its own
            // GetPolicyContent call.
            var allPolicies = adminApi.NextPolicies(new PageProperties());
            var policiesContainer = new PoliciesContainer();

            foreach (var policyInfo in allPolicies.Elements)
            {
                var policyIdentifier = policyInfo.PolicyIdentifier;
                var p = new ExportedPolicy()
                {
                    PolicyContent = adminApi.GetPolicyContent(policyIdentifier),
                    Id = policyIdentifier,
                    Name = policyInfo.Name,
                    Description = policyInfo.Description
                };
                policiesContainer.Policies.Add(p);
            }

            return policiesContainer;
        }

        private void WriteToFile(string policiesXml)
        {
            if (!Directory.Exists(this.outputFolder))
            {
                Directory.CreateDirectory(this.outputFolder);
            }
            // File.WriteAllText replaces any existing ServerPolicies.xml in the folder.
            File.WriteAllText(Path.Combine(this.outputFolder, policiesFileName), policiesXml);
        }

    }

    /// <summary>
    /// Root object passed to XmlSerializer; its public list property becomes the sequence of
    /// exported policies in the XML.
    /// </summary>
    [Serializable]
	public class PoliciesContainer
    {
        public PoliciesContainer()
        {
            // The list is created up front so GetPoliciesContainer can add to it without a null
            // check.
            this.Policies = new List<ExportedPolicy>();
        }

        public List<ExportedPolicy> Policies { get; set; }
    }

    /// <summary>
    /// One exported entry: the identifier, name and description from the listing, plus the full
    /// policy content fetched separately.
    /// </summary>
    [Serializable]
    public class ExportedPolicy
	{
	    public PolicyIdentifier Id { get; set; }

	    public string Name { get; set; }

	    public string Description { get; set; }

	    public DesktopPolicy PolicyContent { get; set; }
    }
}
