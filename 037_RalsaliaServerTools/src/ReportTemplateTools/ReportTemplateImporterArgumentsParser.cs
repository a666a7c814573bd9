/*
 * Turns the importer's command-line arguments into a ReportTemplateImporterParameters object and
 * validates them, all inside the constructor, so constructing the parser either yields ready
 * parameters or throws. Arguments are consumed from the front of the list passed in, so that list
 * is emptied. After parsing, three checks run in order: the management server folder must exist on
 * this machine, a template file must have been named, and that file must exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Server.Common.Stores;

using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ReportTemplateTools
{
    public class ReportTemplateImporterArgumentsParser
    {
        private ReportTemplateImporterParameters ImporterParameters { get; set; }
        private IList<string> ArgsList { get; set; }
   public ReportTemplateImporterArgumentsParser(IList<string> argsList)
        {
            this.ArgsList = argsList;
            this.ImporterParameters = new ReportTemplateImporterParameters();
            this.SetReportTemplateParameters(argsList);
        }

        public ReportTemplateImporterParameters GetReportTemplateParameters()
        {
            return ImporterParameters;
        }

        /// <summary>
        /// The outer loop body runs at most once, because ParseArguments itself drains ArgsList,
        /// which is the same list as argsList, or throws.
        /// </summary>
        private void SetReportTemplateParameters(ICollection<string> argsList)
        {
            while (argsList.Count > 0)
                ParseArguments();

            if (!Directory.Exists(Constants.MirageManagementServerFolder))
                throw new SyntaxException("User must run the tool on the Mirage Management Server machine.");

            if (this.MissingParameter())
                throw new SyntaxException("Missing parameter");

            if (!CheckIfFileExist(ImporterParameters.ReportTemplateFile))
                throw new FileNotFoundException(string.Format("File not found - {0}", ImporterParameters.ReportTemplateFile));
        }

        private static bool CheckIfFileExist(string filePath)
        {
            return File.Exists(filePath);
        }

        public static void PrintUsage()
        {
            Console.WriteLine("Usage: ReportTemplateImporter [Parameters]");
            Console.WriteLine("Parameters:");
            Console.WriteLine("  -templateReportFile <filename>\t\t\tReport template file to import");
            Console.WriteLine("Example: ReportTemplateImporter -templateReportFile c:\\my_report_template\\report.xml");
        }

        /// <summary>
        /// Check if one of the command line arguments are missing.
        /// </summary>
        /// <returns></returns>
        private bool MissingParameter()
        {
            // ReportTemplateFile starts as string.Empty, so this is true when no
            // -templateReportFile option was parsed or its value was empty.
            return ImporterParameters.ReportTemplateFile.Equals(string.Empty);
        }


        #region Argument Parsing

        private string RemoveFirstArgument()
        {
            if (this.ArgsList.Count == 0)
                throw new SyntaxException("Missing argument");

            string arg = this.ArgsList[0];
            this.ArgsList.RemoveAt(0);
            return arg;
        }

        private void ParseArguments()
        {
            while (this.ArgsList.Count > 0)
            {
                string parameter = RemoveFirstArgument();

                // Matching is case-insensitive: -TemplateReportFile and -templatereportfile both
                // reach the case below.
                switch (ToolsEntryPoint.FixScpecialCharacters(parameter.ToLowerInvariant()))
                {
                    case "-templatereportfile":
                        // The value is the next token; if the option is last, RemoveFirstArgument
                        // throws 'Missing argument'. Repeating the option keeps the last value.
                        ImporterParameters.ReportTemplateFile = RemoveFirstArgument();
                       break;

                    default:
                        throw new SyntaxException(string.Format("Unexpected parameter: {0}", parameter));
                }
            }
        }

        #endregion


    }
}
