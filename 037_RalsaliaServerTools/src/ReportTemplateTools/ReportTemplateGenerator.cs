/*
 * Command-line tool that turns a SQL query file into a report template XML file. ArgumentsParser
 * consumes the argument list into a ReportTemplateParameters object, and fails on unknown flags,
 * missing values, missing parameters or a missing query file. The generator then reads the query
 * text, derives a GUID from it, encodes the query and serializes a ReportTemplate to a file named
 * after the report in the output folder. All steps share the static Parameters property, which the
 * constructor sets, so Run only works after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ReportTemplateTools
{
    [DevTool("Utilities", "Create new report template.")]
    public class ReportTemplateGenerator
    {
        /// <summary>
        /// Static and set by the constructor; creating a second generator replaces the parameters
        /// the static helpers see.
        /// </summary>
        private static ReportTemplateParameters Parameters { get; set; }

        /// <summary>
        /// Returns 0 on success and -1 on any failure. A SyntaxException from parsing also prints
        /// usage, but the FileNotFoundException for a missing query file falls to the general
        /// handler, which prints the exception and its inner exception without usage.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                var arguments = new ArgumentsParser(new List<string>(args));
                var reportTemplateGenerator = new ReportTemplateGenerator(arguments);
                reportTemplateGenerator.Run();
                return 0;
            }
            catch (SyntaxException e)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine("Syntax error: " + e.Message);
                Console.Error.WriteLine();
                ArgumentsParser.PrintUsage();
                return -1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Caught exception: {0}", e);
                Console.Error.WriteLine("Inner exception: {0}", e.InnerException);
                return -1;
            }
        }

        /// <summary>
        /// Execute report template generator.
        /// </summary>
        public void Run()
        {
            SetParams();
            CreateReportTemplateFile();
        }
        
        /// <summary>
        /// The query must be read before the GUID, which is computed from its text; EncodeQuery
        /// runs last, after the GUID has been taken from the query exactly as read from the file.
        /// </summary>
        private static void SetParams()
        {
            SetQuery();
            SetGuid();
            Parameters.EncodeQuery();
        }

        public ReportTemplateGenerator(ArgumentsParser parsedArgs)
        {
            Parameters = parsedArgs.GetReportTemplateParameters();
        }

        /// <summary>
        /// Reads the whole file as UTF-8 and wraps any read failure in a SystemException that keeps
        /// the original as its inner exception.
        /// </summary>
        private static void SetQuery()
        {
            try
            {
                using (var streamReader = new StreamReader(Parameters.QueryFilePath, Encoding.UTF8))
                {
                    Parameters.SqlQuery = streamReader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                throw new SystemException(string.Format("Failed to read query file contant."), e);
            }
        }

        private static void SetGuid()
        {
            try
            {
                Parameters.ReportGuid = new ReportTemplateUtils().GetQueryUniqueGuid(Parameters.SqlQuery);
            }
            catch (Exception e)
            {
                throw new SystemException(string.Format("Failed to create GUID from query string."), e);
            }
        }

        /// <summary>
        /// The output file is the output folder joined with the report name plus ".xml", e.g. name
        /// "test report" gives "test report.xml".
        /// </summary>
        private static void CreateReportTemplateFile()
        {
            var reportTemplate = new ReportTemplate(Parameters.ReportGuid, Parameters.Name, Parameters.Description, Parameters.SqlQuery);
            XmlUtils.XmlSerializeObject(reportTemplate, StringUtils.ConcatPath(Parameters.TemplateOutputPath, Parameters.Name + ".xml"));
        }
    }

    /// <summary>
    /// Parses inside the constructor, so construction either yields complete parameters or throws.
    /// </summary>
    public class ArgumentsParser
    {
        ReportTemplateParameters Parameters { get; set; }
        IList<string> ArgsList { get; set; }

        /// <summary>
        /// The caller's list is consumed by removal, so it is empty after a successful parse.
        /// </summary>
        public ArgumentsParser(IList<string> argsList)
        {
            ArgsList = argsList;
            Parameters = new ReportTemplateParameters();
            SetReportTemplateParameters(argsList);
        }

        public ReportTemplateParameters GetReportTemplateParameters()
        {
            return Parameters;
        }

        /// <summary>
        /// argsList and ArgsList are the same list object, so this loop ends once ParseArguments
        /// has removed every item. Checks run in order: unknown flags and flags without a value
        /// fail during parsing, then any empty parameter, then a query file path that does not
        /// exist.
        /// </summary>
        private void SetReportTemplateParameters(ICollection<string> argsList)
        {
            while (argsList.Count > 0)
            {
                ParseArguments();
            }

            if (MissingParameter())
            {
                throw new SyntaxException("Missing parameter");
            }

            if (!CheckIfFileExist(Parameters.QueryFilePath))
            {
                throw new FileNotFoundException(string.Format("File not found - {0}", Parameters.QueryFilePath));
            }
        }

        private static bool CheckIfFileExist(string filePath)
        {
            return File.Exists(filePath);
        }

        public static void PrintUsage()
        {
            Console.WriteLine("Usage: ReportTemplateGenerator [Parameters]");
            Console.WriteLine("Parameters:");
            Console.WriteLine("  -templateOutputPath <path>\t\t\tReport template output folder");
            Console.WriteLine("  -queryFilePath <filename>\t\t\t\tThe query string filename");
            Console.WriteLine("  -reportName <name>\t\t\t\t\t\tThe report name");
            Console.WriteLine("  -reportDescription <description>\t\tThe report description");
            Console.WriteLine("Example: ReportTemplateGenerator -templateOutputPath c:\\my_report_template -queryFilePath c:\\query.txt -reportName 'test report' -reportDescription 'report description'");
        }

        /// <summary>
        /// Every one of the four values must be non-empty, e.g. giving only -reportName fails here
        /// with "Missing parameter".
        /// </summary>
        private bool MissingParameter()
        {
            return Parameters.TemplateOutputPath.Equals(string.Empty)
                   || Parameters.QueryFilePath.Equals(string.Empty)
                   || Parameters.Name.Equals(string.Empty)
                   || Parameters.Description.Equals(string.Empty);
        }

        /// <summary>
        /// Throws a SyntaxException when a flag is the last argument and has no value after it.
        /// </summary>
        private string RemoveFirstArgument()
        {
            if (ArgsList.Count == 0)
                throw new SyntaxException("Missing argument");
            string next = ArgsList[0];
            ArgsList.RemoveAt(0);
            return next;
        }

        /// <summary>
        /// Flags match case-insensitively after ToLowerInvariant and
        /// ToolsEntryPoint.FixScpecialCharacters; each flag consumes the next argument as its
        /// value, and a repeated flag keeps the last value.
        /// </summary>
        private void ParseArguments()
        {
            while (ArgsList.Count > 0)
            {
                string param = RemoveFirstArgument();

                switch (ToolsEntryPoint.FixScpecialCharacters(param.ToLowerInvariant()))
                {
                    case "-templateoutputpath":
                        Parameters.TemplateOutputPath = RemoveFirstArgument();
                        continue;
                    case "-queryfilepath":
                        Parameters.QueryFilePath = RemoveFirstArgument();
                        continue;
                    case "-reportname":
                        Parameters.Name = RemoveFirstArgument();
                        continue;
                    case "-reportdescription":
                        Parameters.Description = RemoveFirstArgument();
                        continue;
                    default:
                        throw new SyntaxException(String.Format("Unexpected parameter: {0}", param));
                }
            }
        }
    }

    /// <summary>
    /// Extends ReportTemplate with the two paths the generator needs only for input and output.
    /// </summary>
    public class ReportTemplateParameters : ReportTemplate
    {
        public string TemplateOutputPath { get; set; }
        public string QueryFilePath { get; set; }

        /// <summary>
        /// Both paths start empty so that MissingParameter can call Equals on them when a flag is
        /// omitted.
        /// </summary>
        public ReportTemplateParameters()
        {
            TemplateOutputPath = string.Empty;
            QueryFilePath = string.Empty;
        }
    }
}
