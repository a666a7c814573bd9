/*
 * Command-line tool that copies one report template file into Constants.ReportTemplatesFolder and
 * then calls SetConfigParams on an admin API proxy built from the localhost management address.
 * Main parses and validates the arguments, which stores the resulting parameters in the static
 * ImporterParameters. It then constructs the importer and calls Run, which copies the file and
 * then makes the admin call, in that order. Syntax errors print the usage text. Any other
 * exception, including a missing file or a failed copy, is printed, and the exit code is -1 in
 * both cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Reports.Storage;

namespace Ralsalia.Server.Tools.ReportTemplateTools
{
    [DevTool("Utilities", "Import new report template.")]
    public class ReportTemplateImporter
    {
        /// <summary>
        /// Created on each RefreshTemplateStore call rather than in the constructor.
        /// </summary>
        private IAdminApiProxy adminApi; 

        private readonly string managementAddress;

        private Dictionary<string, string> fakeConfigParams;

        /// <summary>
        /// Static, so Run reads whatever the most recent constructor call assigned; an instance
        /// must be constructed before Run.
        /// </summary>
        private static ReportTemplateImporterParameters ImporterParameters { get; set; }


        public static int Main(string[] args)
        {
            try
            {
                var arguments = new ReportTemplateImporterArgumentsParser(new List<string>(args));
                var importer = new ReportTemplateImporter(arguments);
                importer.Run();
                return 0;
            }
            catch (SyntaxException exception)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine("Syntax error: " + exception.Message);
                Console.Error.WriteLine();

                ReportTemplateImporterArgumentsParser.PrintUsage();
                return -1;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Caught exception: {0}", exception);
                Console.Error.WriteLine("Inner exception: {0}", exception.InnerException);
                return -1;
            }
        }

        public void Run()
        {

            // File.Copy without an overwrite flag throws IOException when a file of the same name
            // is already in the folder, and the admin call below is then never reached.
            CopyFileToReportTemplatesDirectory(ImporterParameters.ReportTemplateFile);

            RefreshTemplateStore();
        }

        private void RefreshTemplateStore()
        {
            adminApi = new AdminApiProxy(NetUtils.ConstructMgmtAddress(this.managementAddress));

            fakeConfigParams = new Dictionary<string, string>() { { "fakeKey", "fakeValue" } };
            adminApi.SetConfigParams(fakeConfigParams);
        }
        
        private static void CopyFileToReportTemplatesDirectory(string file)
        {
            if (!Directory.Exists(Constants.ReportTemplatesFolder))
                Directory.CreateDirectory(Constants.ReportTemplatesFolder);
            File.Copy(file, StringUtils.ConcatPath(Constants.ReportTemplatesFolder , Path.GetFileName(file)));
        }

        public ReportTemplateImporter(ReportTemplateImporterArgumentsParser parsedArgs)
        {
            ImporterParameters = parsedArgs.GetReportTemplateParameters();
            this.managementAddress = "localhost";
        }
    }
}
