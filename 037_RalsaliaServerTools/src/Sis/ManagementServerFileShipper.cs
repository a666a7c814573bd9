/*
 * Connects to a management server in the constructor, then ExportFiles writes the minimal set,
 * policies, license and reports into the output directory. Each of the four steps runs through
 * SafeExport, so an exception in one is printed and the remaining steps still run. Policy and
 * report items also catch errors individually, so one failing item does not stop the others. Every
 * file path is built by appending a name to outputDir, which ExportFiles first ends with a
 * backslash and creates if absent.
 */
using System;
using System.IO;
using System.Text;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using System.Collections.Generic;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
    public class ManagementServerFileShipper
    {
        /// <summary>
        /// Set in the constructor, so a connection failure throws before any directory is touched.
        /// </summary>
        private readonly AdminApiProxy adminApi;
        private string outputDir;

        public ManagementServerFileShipper(string server, string outputDir)
        {
            adminApi = Utils.ConnectToServer(server, Console.Out);
            this.outputDir = outputDir;
        }

        public void ExportFiles()
        {
            // Required because every export builds its path by plain concatenation onto outputDir.
            if (!outputDir.EndsWith("\\"))
            {
                outputDir += "\\";
            }
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            SafeExport(ExportMinimalSet);
            SafeExport(ExportPolicies);
            SafeExport(ExportLicense);
            SafeExport(ExportReports);
        }

        /// <summary>
        /// Labels its console output with the delegate's method name, for example "ExportPolicies".
        /// </summary>
        private static void SafeExport(Action exportAction)
        {
            try
            {
                Console.WriteLine("Running export action {0}...", exportAction.Method.Name);
                exportAction.Invoke();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error running export action {0}...", exportAction.Method.Name);
                Console.WriteLine(ex);
            }
        }

        private void ExportMinimalSet()
        {
            // Null content writes no file. Otherwise the bytes are decoded as ASCII, and any
            // non-ASCII byte becomes '?'.
            byte[] minimalSetContent = adminApi.GetStaticMinimalSetContent();
            if (minimalSetContent != null)
            {
                using (StreamWriter writer = new StreamWriter(outputDir + "Mirage.MinimalSet." + SisUtils.replaceIllegalFilenameCharacters("minimalSet.xml")))
                {
                    writer.Write(Encoding.ASCII.GetString(minimalSetContent));
                }
            }
        }

        private void ExportPolicies()
        {
            // Reads the elements of a single NextPolicies call with default page properties. The
            // factory policy is then written separately under a fixed file name.
            List<PolicyInfo> policiesList = new List<PolicyInfo>(adminApi.NextPolicies(new PageProperties()).Elements);
            foreach (PolicyInfo policy in policiesList)
            {
                SafeSerializeDesktopPolicy(policy);
            }
            SafeSerializeFactoryPolicy();
        }

        private void SafeSerializeFactoryPolicy()
        {
            try
            {
                DesktopPolicy factoryPolicy = adminApi.GetFactoryPolicyContent();
                XmlUtils.XmlSerializeObject(factoryPolicy, outputDir + "Mirage.Policy.FactoryPolicy.xml");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting factory policy");
                Console.WriteLine(ex.Message);
            }
        }

        private void SafeSerializeDesktopPolicy(PolicyInfo policy)
        {
            try
            {
                DesktopPolicy desktopPolicy = adminApi.GetPolicyContent(policy.PolicyIdentifier);
                // Including PolicyIdentifier in the name keeps two policies with the same display
                // name from overwriting each other.
                XmlUtils.XmlSerializeObject(desktopPolicy, outputDir + "Mirage.Policy." + policy.PolicyIdentifier + "." + SisUtils.replaceIllegalFilenameCharacters(policy.Name) + ".xml");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting policy {0}", policy.Name);
                Console.WriteLine(ex.Message);
            }
        }

        private void ExportLicense()
        {
            var license = adminApi.GetLicenseInfo();
            // There is no null check on license; a null result throws here, and SafeExport reports
            // it.
            using (StreamWriter writer = new StreamWriter(outputDir + "Mirage.License." + SisUtils.replaceIllegalFilenameCharacters("Mirage.lic")))
            {
                writer.Write(license.ToString());
            }
        }

        private void ExportReports()
        {
            IEnumerable<ReportInfo> reports = GetAllReports();

            // Now, write each report x ReportFormat into a file
            foreach (ReportInfo reportInfo in reports)
            {
                // One file per report, named from the report id and its sanitized type and ending
                // in the XML format name. It is opened for overwrite in UTF-8.
                string filePath = outputDir + "Mirage.Report." + reportInfo.ReportId + "." + SisUtils.replaceIllegalFilenameCharacters(reportInfo.Type.ToString()) + "." + ReportFormat.XML;
                using (StreamWriter streamWriter = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    WriteReportsToFile(reportInfo, streamWriter);
                }
            }
        }

        private static PageProperties CreateReportPageProperties()
        {
            PageProperties createdProperties = new PageProperties()
            {
                SortDescription = new SortDescription(ElementProperties.REPORT_TYPE, ElementsOrder.ASCENDING),
            };

            return createdProperties;
        }

        /// <summary>
        /// Calls NextReports with the same PageProperties object, sorted by report type ascending,
        /// until NextPageAvailable is false. All elements are gathered into one list.
        /// </summary>
        private IEnumerable<ReportInfo> GetAllReports()
        {
            PageProperties reportsPageProperties = CreateReportPageProperties();
            QueryPage<ReportInfo> reportsPage;

            List<ReportInfo> reports = new List<ReportInfo>();

            do
            {
                reportsPage = adminApi.NextReports(reportsPageProperties);
                reports.AddRange(reportsPage.Elements);
            } while (reportsPage.NextPageAvailable);

            return reports;
        }

        /// <summary>
        /// Null data, which includes a failed fetch, returns and leaves the file empty. The content
        /// is raw deflate data; it is decompressed and copied line by line with "\n" endings. The
        /// writer is flushed and closed here, before the caller's using block disposes it.
        /// </summary>
        private void WriteReportsToFile(ReportInfo reportInfo, TextWriter streamWriter)
        {
            try
            {
                TextWriter reportSw = streamWriter;
                byte[] mirageReportData = GetReportData(reportInfo.ReportId, ReportFormat.XML);
                if (mirageReportData == null)
                    return;
                {
                    using (var reportsMs = new MemoryStream(mirageReportData))
                    {
                        using (var reportsGzip = new System.IO.Compression.DeflateStream(reportsMs,
                            System.IO.Compression.CompressionMode.Decompress))
                        {
                            using (var reportsReader = new StreamReader(reportsGzip))
                            {
                                string line;
                                while ((line = reportsReader.ReadLine()) != null)
                                {
                                    reportSw.Write(line + "\n");
                                }
                            }
                        }
                    }

                    reportSw.Flush();
                    reportSw.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing report {0} to file", reportInfo.Name);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Any exception becomes null, so a fetch error looks the same to the caller as missing
        /// content.
        /// </summary>
        private byte[] GetReportData(ReportId reportId, ReportFormat reportFormat)
        {
            try
            {
                return adminApi.GetReportContent(reportId, reportFormat);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
