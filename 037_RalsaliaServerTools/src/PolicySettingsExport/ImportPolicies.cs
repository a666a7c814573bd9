/*
 * Reads policies from an XML file holding a PoliciesContainer and brings them into a management
 * server through IAdminApi. Main parses the command-line options into static fields, then builds
 * an instance and runs it. Run connects, loads the file, fetches the server's current policies
 * through ExportPolicies and splits the imported set into new policies and changed policies.
 * Policies are matched by name only, and when a name appears in several versions only the highest
 * version is used. Changed policies are found by comparing their serialized XML content, take the
 * server's Id and are written back with a minor version one above the server's latest.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Server.Admin;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using Ralsalia.Common;
using System.Xml.Serialization;
using System.IO;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Server.Tools.PolicySettingsExport
{
    [DevTool("Configuration", "Import policies")]
    public class ImportPolicies
    {
        /// <summary>
        /// Filled by ParseOptions and passed on by Main; each stays null if its option is not
        /// given.
        /// </summary>
        private static string paramMgmtServerAddress;
        private static string paramPolicySettingsFile;

        private readonly string mgmntIpAddress;
        private readonly string policySettingsFile;
        private DateTime startTime;

        /// <summary>
        /// Assigned in Run before any policy is fetched; the static helpers receive it as an
        /// argument.
        /// </summary>
        private static IAdminApi adminApi;

        public ImportPolicies(string mgmntIpAddress, string policySettingsFile)
        {
            this.mgmntIpAddress = mgmntIpAddress;
            this.policySettingsFile = policySettingsFile;
            startTime = DateTime.Now;
            Ralsalia.Common.Logger.LogFactory.Init();
            Ralsalia.Common.Logger.Logger.SetContext(typeof(ImportPolicies));
        }

        public static void Main(string[] args)
        {
            // Only an empty argument list prints usage; any other list goes on to parsing.
            if (args.Length < 1)
            {
                PrintUsage();
                return;
            }

            try
            {
                ParseOptions(args);
                RunImporPolicySettings(paramMgmtServerAddress, paramPolicySettingsFile);
            }
            catch (Exception e)
            {
                // Fatal exceptions are always rethrown. Any argument equal to this exact string
                // also rethrows; otherwise the exception is only printed. Parsing stops at the
                // first argument without '-', so this flag is only seen alongside parsed options
                // when it comes after them.
                if (e.IsExceptionFatal() || args.Contains("propagateExcpetions"))
                {
                    throw;
                }
                Console.WriteLine("\rUnhandled exception during import policy settins:");
                Console.WriteLine(e);
            }
        }

        public static void RunImporPolicySettings(string paramMgmtServerAddress, string paramPoliciesFilePath)
        {
            ImportPolicies test = new ImportPolicies(paramMgmtServerAddress, paramPoliciesFilePath);
            test.Run();
        }

        private static IAdminApi ConnectToServer(string mgmtServerAddress)
        {
            return new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));
        }

        private static void ParseOptions(string[] args)
        {
            // Options are read as flag/value pairs, and each known flag takes the next argument by
            // advancing i. If a flag is the last argument, args[++i] throws
            // IndexOutOfRangeException, which Main catches.
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i];
                if (!option.StartsWith("-"))
                {
                    break;
                }

                switch (option)
                {
                    case "-policiesFilePath":
                        paramPolicySettingsFile = args[++i];
                        break;
                    case "-MirageMgmtIp":
                        paramMgmtServerAddress = args[++i];
                        break;
                    default:
                        // Any dash-prefixed argument other than the two flags aborts parsing; Main
                        // catches the ArgumentException.
                        throw new ArgumentException("Unknown option " + option);
                }
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} [options] ", typeof(ImportPolicies).Name);
            Console.WriteLine("Options: -policiesFilePath <path> UNC path for the location a policy settings xml file.");
            Console.WriteLine("         -MirageMgmtIp <ip>   Provide mgmt server ip");
        }

        private void Run()
        {
            Console.WriteLine("=== Import Policy settings ===");
            // The connection must exist before GetPoliciesContainer, which reads the current
            // policies through it.
            adminApi = ConnectToServer(mgmntIpAddress);
            PoliciesContainer importedPolicies = LoadPoliciesFromFile(policySettingsFile);
            PoliciesContainer currentPolicies = ExportPolicies.GetPoliciesContainer(adminApi);

            PoliciesContainer toAdd = new PoliciesContainer();
            PoliciesContainer toUpdate = new PoliciesContainer();

            // toAdd holds the names that are only in the file, and toUpdate holds the names on
            // both sides whose content differs, so the two sets never share a name. Example: file
            // A 1.0, A 1.2, B 2.0 and server B 2.1 gives A 1.2 to add and B 2.0 to update if its
            // content differs.
            toAdd.Policies.AddRange(GetAddedPolicies(importedPolicies, currentPolicies));
            toUpdate.Policies.AddRange(MergeImportedPolicies(currentPolicies, importedPolicies));
            

            Console.WriteLine("Adding {0} policies", toAdd.Policies.Count);
            Console.WriteLine("Updating {0} policies", toUpdate.Policies.Count);

            AddPolicies(adminApi, toAdd);
            UpdatePolicies(adminApi, toUpdate);
        }

        private static IEnumerable<ExportedPolicy> GetAddedPolicies(PoliciesContainer imported, PoliciesContainer current)
        {
            // Matching is by exact, case-sensitive name. The survivors are then reduced to one
            // entry per name.
            var newPolicies = imported.Policies.Where(p => !current.Policies.Contains(p, new PolicyComparerByName()));
            return ExtractLatestVersionsPerPolicy(newPolicies);
        }

        private static void UpdatePolicies(IAdminApi adminApi, PoliciesContainer policiesToUpdate)
        {
            if (policiesToUpdate != null && adminApi != null)
            {
                foreach (var policyToUpdate in policiesToUpdate.Policies)
                {
                    // The update version comes from the server and not from the file: a server
                    // latest of 3.4 is sent as 3.5.
                    policyToUpdate.Id.Version = adminApi.GetLatestPolicyVersion(policyToUpdate.Id.ID);
                    policyToUpdate.Id.Version.Minor = policyToUpdate.Id.Version.Minor + 1;
                    adminApi.UpdatePolicy(policyToUpdate.Id, policyToUpdate.PolicyContent);
                }
            }
        }

        private static void AddPolicies(IAdminApi adminApi, PoliciesContainer policiesToAdd)
        {
            if (policiesToAdd != null && adminApi != null)
            {
                var toAdd = ExtractLatestVersionsPerPolicy(policiesToAdd.Policies);
                foreach (ExportedPolicy policy in toAdd)
                {
                    // Only the content, name and description are sent, so the Id and version from
                    // the file are not used.
                    adminApi.AddPolicy(policy.PolicyContent, policy.Name, policy.Description);
                }
            }
        }

        private IEnumerable<ExportedPolicy> MergeImportedPolicies(PoliciesContainer current, PoliciesContainer imported)
        {
            // Both sides are narrowed to the names present in the file and on the server.
            var lastVersionsOfImported = imported.Policies.Where(imp => current.Policies.Any(cur => imp.Name == cur.Name));
            var lastVersionsOfCurrent = current.Policies.Where(cur => imported.Policies.Any(imp => cur.Name == imp.Name));

            // After reduction each side has one entry per name. Single in GetUpdatedPolicies
            // depends on this to find exactly one match.
            List<ExportedPolicy> existingImported = ExtractLatestVersionsPerPolicy(lastVersionsOfImported).ToList();
            List<ExportedPolicy> existingCurrent = ExtractLatestVersionsPerPolicy(lastVersionsOfCurrent).ToList();

            var updatedPolicies = GetUpdatedPolicies(existingImported, existingCurrent);

            return updatedPolicies;
        }

        private IEnumerable<ExportedPolicy> GetUpdatedPolicies(List<ExportedPolicy> lastVersionsOfImported, List<ExportedPolicy> lastVersionsOfCurrent)
        {
            foreach (var importedPolicy in lastVersionsOfImported)
            {
                var existing = lastVersionsOfCurrent.Single(pol => pol.Name == importedPolicy.Name);
                // Any difference in the serialized XML counts as a change. Equal content is
                // skipped even when the versions differ.
                string importedXML = importedPolicy.PolicyContent.ToXml();
                string currentXML = existing.PolicyContent.ToXml();
                if (importedXML != currentXML)
                {
                    // The server's Id makes UpdatePolicy target the existing policy. This iterator
                    // is lazy and runs when Run's AddRange enumerates it.
                    importedPolicy.Id = existing.Id;
                    yield return importedPolicy;
                }
            }
        }

        private static IEnumerable<ExportedPolicy> ExtractLatestVersionsPerPolicy(IEnumerable<ExportedPolicy> policies)
        {
            Dictionary<string, ExportedPolicy> results = new Dictionary<string, ExportedPolicy>();
            foreach (var policy in policies)
            {
                // A later entry replaces a stored one only if its version compares greater; on a
                // tie the first one seen is kept. Example: versions 1.0, 1.2, 1.2 keep the first
                // 1.2.
                if (!results.ContainsKey(policy.Name) || results[policy.Name].Id.Version.CompareTo(policy.Id.Version) < 0)
                {
                    results[policy.Name] = policy;
                }
            }

            // Dictionary value order is not specified, so adds and updates may not follow the
            // order in the file.
            return results.Values;
        }

        private PoliciesContainer LoadPoliciesFromFile(string policySettingsFile)
        {
            XmlSerializer xs = new XmlSerializer(typeof(PoliciesContainer));
            string xmlStr = File.ReadAllText(policySettingsFile, System.Text.Encoding.UTF8);
            // Missing files and invalid XML throw here, and the exception reaches Main's catch.
            var retVal = (PoliciesContainer)xs.Deserialize(new StringReader(xmlStr));

            return retVal;
        }

        private class PolicyComparerByName : IEqualityComparer<ExportedPolicy>
        {
            public bool Equals(ExportedPolicy x, ExportedPolicy y)
            {
                // string.Equals is ordinal and case-sensitive, the same as the == checks in
                // MergeImportedPolicies.
                return x.Name.Equals(y.Name);
            }

            public int GetHashCode(ExportedPolicy obj)
            {
                return obj.Name.GetHashCode();
            }
        }
    }
}
