using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Linq;
using System.Text.RegularExpressions;

using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using System.IO;
using S = System.String;
using Ralsalia.Common.Time;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Server.Tools.BiMatcher
{
    public class BiMatcher
    {
        public class ArgsParser
        {
            List<string> argsList;
            BiMatcherParameters parameters;
            public ArgsParser(List<string> argsList)
            {
                this.argsList = argsList;
                parameters = new BiMatcherParameters();

                while (argsList.Count > 0)
                {
                    ParseArguments();
                }
                if (MissingParameter())
                {
                    throw new SyntaxException("Missing parameter");
                }
            }

            public BiMatcherParameters Parameters
            {
                get { return parameters; }
            }

            // Static methods:
            public static void PrintUsage()
            {
                Console.WriteLine("Usage: {0} [parameters]", typeof(BiMatcher).Name);
                Console.WriteLine("Parameters:");
                Console.WriteLine("  -inputCsv <filename>           migration CSV input file");
                Console.WriteLine("      CSV format is: source,model,new name,bi-id,bi-ver,note # All fields are mandatory!");
                Console.WriteLine("  -BiRules <filename>          BI rules csv input file. First matching rule applies. All conditions must be met for the rule to apply.");
                Console.WriteLine("      CSV format is: BiId, BiVersion, condition [,condition [,condition]] - condition can be either: ");
                Console.WriteLine("      model=<model> or swPackage=<sw string> or dotnetversion=<ver>");
                Console.WriteLine("  -outputCsv <filename>          migration CSV output file");
                Console.WriteLine("  -serverAddress <server>        the address of the EvteTo Mirage Management server");
                Console.WriteLine("\nSample BiRules file:");
                Console.WriteLine("2, 2.0, model=hp, dotnetversion=4.0,swpackage=Windows Internet Explorer 8");
                Console.WriteLine("4, 2.0, model=hp, dotnetversion=4.0");
                Console.WriteLine("");

                Console.WriteLine("Sample command line:");
                Console.WriteLine("Ralsalia.Server.Tools.exe bimatcher -inputCsv Input.csv -BiRules BiRules -outputCsv output.csv -serverAddress mirage-srvr");
                Console.WriteLine("");
            }
            // Internal methods:
            bool MissingParameter()
            {
                return
                    parameters.inputCsvPath == null ||
                    parameters.outputCsvPath == null ||
                    parameters.serverAddress == null ||
                    parameters.biMatchRulesPath == null;
            }
            string RemoveFirstArgument()
            {
                if (argsList.Count == 0)
                {
                    throw new SyntaxException("Missing argument");
                }
                string ret = argsList[0];
                argsList.RemoveAt(0);
                return ret;
            }
            void ParseArguments()
            {
                string arg = RemoveFirstArgument();
                switch (ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant()))
                {
                    case "-inputcsv":
                        parameters.inputCsvPath = RemoveFirstArgument();
                        return;
                    case "-outputcsv":
                        parameters.outputCsvPath = RemoveFirstArgument();
                        return;
                    case "-serveraddress":
                        parameters.serverAddress = RemoveFirstArgument();
                        return;
                    case "-birules":
                        parameters.biMatchRulesPath = RemoveFirstArgument();
                        return;
                }
                throw new SyntaxException(String.Format("Unexpected parameter: {0}", arg));
            }
        }

        public static int Main(string[] args)
        {
            try
            {
                Console.WriteLine("EvteTo Mirage BI matcher Tool");
                List<String> argsList = new List<String>(args);
                ArgsParser parser = new ArgsParser(argsList);
                BiMatcherLogic netopsBiMatcher = new BiMatcherLogic(
                    parser.Parameters, Console.Out, Console.Error);
                return netopsBiMatcher.InvokeMatchingOperations();
            }
            catch (SyntaxException e)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine("Syntax error: " + e.Message);
                Console.Error.WriteLine();
                ArgsParser.PrintUsage();
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Caught exception: {0}", e);
                return 1;
            }
        }
    }
    //
    // BiMatcherLogic
    // ===============
    public class BiMatcherLogic
    {
        private delegate bool MatchCvdDelegate(
            MigrationOperation migrationOperation,
            ManagementCvdInfo cvd,
            ContainerInfo container,
            ContainerCharacteristics containerCharacteristics);

        private BiMatcherParameters parameters;
        private IAdminApi adminApi;
        private List<MigrationOperation> migrationOperationList = new List<MigrationOperation>();
        private TextWriter outStream;
        private TextWriter errorStream;
        private List<BiRule> biRules = new List<BiRule>();
        private Dictionary<string, MigrationOperation> migrationOperationDict =
            new Dictionary<string, MigrationOperation>(StringComparer.OrdinalIgnoreCase);
        public BiMatcherLogic(BiMatcherParameters parameters, TextWriter outStream, TextWriter errorStream)
        {
            this.parameters = parameters;
            this.outStream = outStream;
            this.errorStream = errorStream;
            ParseBiRulesCsv();
            ParseInputCsv();
        }
        // Public methods:
        public int InvokeMatchingOperations()
        {
            ConnectToServer();
            // Handle CVDs:
            MatchCvds(MatchCvd);
            SafeCloseConnection();
            // Dump new CVD names to output CSV:
            DumpMatchResults();

            return 0;
        }

        private void DumpMatchResults()
        {
            int totalBiOk = 0;
            int totaBiError = 0;

            using (StreamWriter outputCsv = new StreamWriter(parameters.outputCsvPath))
            {
                outputCsv.WriteLine("#Source CVD Name,Target Device Model,New Machine Name,BI Identifier,BI Version, Comment, Match Error");
                foreach (MigrationOperation migrationOperation in migrationOperationList)
                {
                    if (migrationOperation.imageIdentifier != null)
                    {
                        outputCsv.WriteLine(S.Format(
                            "{0},{1},{2},{3},{4},{5}",
                            migrationOperation.sourceCvdName,
                            migrationOperation.targetDeviceModel,
                            migrationOperation.newCvdName,
                            migrationOperation.imageIdentifier.ID,
                            migrationOperation.imageIdentifier.Version,
                            migrationOperation.note
                            ));
                        totalBiOk++;
                    }
                    else
                    {
                        outputCsv.WriteLine(S.Format(
                            "{0},{1},{2},*,*,{3}, ** {4}",
                            migrationOperation.sourceCvdName,
                            migrationOperation.targetDeviceModel,
                            migrationOperation.newCvdName,
                            migrationOperation.note,
                            migrationOperation.biMatchFailureErrorString
                            ));
                        totaBiError++;
                    }
                }
            }

            outStream.WriteLine("Done: {0} Bi matching operations successfully, {1} failed.", totalBiOk, totaBiError);
            outStream.WriteLine("For more details see {0}", parameters.outputCsvPath);
        }

        private void ParseInputCsv()
        {
            outStream.WriteLine("Parsing {0}", parameters.inputCsvPath);
            if (!File.Exists(parameters.inputCsvPath))
            {
                throw new SyntaxException("Input CSV file doesn't exist.");
            }
            using (StreamReader inputCsv = new StreamReader(parameters.inputCsvPath))
            {
                for (; ; )
                {
                    string nextLine = inputCsv.ReadLine();
                    if (nextLine == null)
                    {
                        break;
                    }
                    if (nextLine.StartsWith("#"))
                    {
                        continue;
                    }
                    ParseInputLine(nextLine);
                }
            }

            outStream.WriteLine("Parsed {0} records", migrationOperationList.Count);
        }

        private void ParseBiRulesCsv()
        {
            outStream.WriteLine("Parsing {0}", parameters.biMatchRulesPath);
            if (!File.Exists(parameters.biMatchRulesPath))
            {
                throw new SyntaxException("BiRules CSV file doesn't exist.");
            }
            using (StreamReader biRulesCsvReader = new StreamReader(parameters.biMatchRulesPath))
            {
                for (; ; )
                {
                    string nextLine = biRulesCsvReader.ReadLine();
                    if (nextLine == null)
                    {
                        break;
                    }
                    if (nextLine.StartsWith("#"))
                    {
                        continue;
                    }
                    BiRule rule = BiRule.Parse(nextLine);
                    biRules.Add(rule);
                }
            }

            outStream.WriteLine("Parsed {0} records", biRules.Count);
        }

        private void ParseInputLine(String line)
        {
            MigrationOperation migrationOperation = new MigrationOperation();
            /*Format is: 
            #source,model,new name,bi-id,bi-ver,note*/
            string[] fields = line.Split(new char[] { ',' }, 6);
            if (fields.Length != 6)
            {
                throw new SyntaxException(String.Format("Bad line in input CSV: {0}", line));
            }
            migrationOperation.sourceCvdName = fields[0].Trim();
            migrationOperation.targetDeviceModel = fields[1].Trim();
            migrationOperation.newCvdName = fields[2].Trim();
            migrationOperation.imageIdentifier = null;
            migrationOperation.note = fields[5].Trim();
            migrationOperation.biMatchFailureErrorString = "CVD name not found";
            migrationOperationList.Add(migrationOperation);
            migrationOperationDict[migrationOperation.sourceCvdName] = migrationOperation;
        }

        private void ConnectToServer()
        {
            outStream.WriteLine("Connecting to server at: {0}", parameters.serverAddress);
            adminApi = new AdminApiProxy(NetUtils.ConstructMgmtAddress(parameters.serverAddress));
        }

        private bool MatchCvd(MigrationOperation migrationOperation, ManagementCvdInfo cvd, ContainerInfo container, ContainerCharacteristics cc)
        {
            migrationOperation.imageIdentifier = null;
            if (cc.MachineInventory == null || cc.MachineInventory.AddRemovePrograms == null)
            {
                migrationOperation.biMatchFailureErrorString = "Missing program list for cvd";
                migrationOperation.imageIdentifier = null;
                return false;
            }
            foreach (var rule in biRules)
            {
                if (rule.IsRuleApply(migrationOperation, cvd, container, cc))
                {
                    migrationOperation.imageIdentifier = rule.biId;
                    return true;
                }
            }
            migrationOperation.biMatchFailureErrorString = "No matching rule found for cvd";
            return false;
        }

        private void MatchCvds(MatchCvdDelegate matchCvdDelegate)
        {
            PageProperties pageProperties = new PageProperties();
            pageProperties.PageSize = 200;

            outStream.WriteLine("Querying CVDs...");
            QueryPage<ManagementCvdInfo> page;
            do
            {
                page = adminApi.NextPvds(AddArchiveFilter(pageProperties, false));

                foreach (var cvd in page.Elements)
                {
                    if (migrationOperationDict.ContainsKey(cvd.Name))
                    {
                        try
                        {
                            ContainerInfo containerInfo = adminApi.GetContainerInfo(cvd.ContainerId);
                            ContainerCharacteristics containerCharacteristics = adminApi.GetContainerCharacteristics(cvd.ContainerId);
                            matchCvdDelegate(migrationOperationDict[cvd.Name], cvd, containerInfo, containerCharacteristics);
                        }
                        catch (Exception ex)
                        {
                            errorStream.WriteLine("** Failed matching BI for cvd - {0}\nException: {1}\n\n", cvd.Name, ex);
                        }
                    }
                }
                pageProperties.PageIndex += 1;
            } while (pageProperties.PageIndex <= page.PageCount);
        }

        private PageProperties AddArchiveFilter(PageProperties pageProperties, bool archivedOnly)
        {
            var and = FilterExpressions.And();
            if (pageProperties.Filter != null)
                and.FilterExpressions.Add(pageProperties.Filter);
            pageProperties.Filter = and;

            pageProperties.Filter.FilterDescriptions.Add(
                new FilterDescription(
                    ElementProperties.CVD_ARCHIVE_DATE,
                    archivedOnly ? QueryFilterOperator.Neq : QueryFilterOperator.Eq,
                    null));

            return pageProperties;
        }

        private void SafeCloseConnection()
        {
            if (adminApi != null)
            {
                try
                {
                    ((AdminApiProxy)adminApi).Close();
                }
                catch (Exception)
                {
                }
                adminApi = null;
            }
        }
    }

    public class BiRule
    {
        public ImageIdentifier biId;
        public ICondition[] conditions;

        public static BiRule Parse(string line)
        {
            string[] words = line.Split(new char[] { ',' });
            if (words.Length < 3)
            {
                throw new SyntaxException(String.Format("Missing fields in BiRules CSV, line: {0}", line));
            }
            BiRule rule = new BiRule();
            string biId = words[0].Trim();
            string biVer = words[1].Trim();
            if (String.IsNullOrEmpty(biId) || String.IsNullOrEmpty(biVer))
            {
                throw new SyntaxException(String.Format("Bad line in BiRules CSV - empty BiId or BiVer fields: {0}", line));
            }
            try
            {
                rule.biId = new ImageIdentifier(int.Parse(biId), ImageVersion.Parse(biVer));
            }
            catch (Exception ex)
            {
                throw new SyntaxException(String.Format("Bad BiId in BiRules CSV. error: {0}\nLine: {1}", ex.Message, line));
            }

            ConditionParser conditionParser = new ConditionParser();
            List<ICondition> conditions = new List<ICondition>();
            for (int i = 2; i < words.Length; i++)
            {
                ICondition condition = conditionParser.Parse(words[i].Trim().ToLower());
                if (condition == null)
                {
                    throw new SyntaxException(
                        String.Format("Parse error while parsing BiRules file:\nLine: {0}\nProblematic rule: {1}\nError: {2}",
                        line, words[i], conditionParser.ParseError));
                }
                conditions.Add(condition);
            }
            rule.conditions = conditions.ToArray();
            return rule;
        }

        // Returns true if all the conditions of the rule are met - meaning the rule applies.
        public bool IsRuleApply(MigrationOperation migrationOperation, ManagementCvdInfo cvd, ContainerInfo container, ContainerCharacteristics cc)
        {
            foreach (var antirreference in conditions)
            {
                if (!antirreference.IsConditionMet(migrationOperation, cvd, container, cc))
                {
                    return false;
                }
            }
            return true;
        }
    }

    class ConditionParser
    {
        public string ParseError { get; private set; }

        public ICondition Parse(string ruleStr)
        {
            ParseError = "No error";
            if (ruleStr.StartsWith("model="))
            {
                string[] items = ruleStr.Split(new char[] { '=' });
                if (items.Length != 2)
                {
                    ParseError = String.Format("Bad rule in BiRules CSV. Rule must be of the form: model=<model>");
                    return null;
                }
                string model = items[1].Replace('"', ' ').Trim();
                return new HwModelCondition(model);
            }
            else if (ruleStr.StartsWith("swpackage="))
            {
                string[] items = ruleStr.Split(new char[] { '=' });
                if (items.Length != 2)
                {
                    ParseError = String.Format("Bad rule in BiRules CSV. Rule must be of the form: swPackage=<sw>");
                    return null;
                }
                string swPackage = items[1].Replace('"', ' ').Trim();
                return new SwPackageCondition(swPackage);
            }
            else if (ruleStr.StartsWith("dotnetversion="))
            {
                string[] items = ruleStr.Split(new char[] { '=' });
                if (items.Length != 2)
                {
                    ParseError = String.Format("Bad rule in BiRules CSV. Rule must be of the form: dotnetversion=<ver>");
                    return null;
                }
                string dotnetVersion = items[1].Replace('"', ' ').Trim();
                return new DotNetCondition(dotnetVersion);
            }
            else
            {
                ParseError = String.Format("Bad rule in BiRules CSV. Rule must be of the form: sw=<sw> or model=<model>");
                return null;
            }
        }
    }

    class ConditionBase
    {
        public string ruleString;
        public ConditionBase(string ruleString)
        {
            this.ruleString = ruleString;
        }

        public override string ToString()
        {
            return String.Format("{0}: {1}", this.GetType().Name, ruleString);
        }
    }

    class HwModelCondition : ConditionBase, ICondition
    {
        public HwModelCondition(string ruleString) : base(ruleString) { }

        public bool IsConditionMet(MigrationOperation migrationOperation, ManagementCvdInfo cvd, ContainerInfo container, ContainerCharacteristics cc)
        {
            return migrationOperation.targetDeviceModel.ToLower().Trim().Equals(ruleString);
        }
    }

    class SwPackageCondition : ConditionBase, ICondition
    {
        public SwPackageCondition(string ruleString) : base(ruleString) { }

        public bool IsConditionMet(MigrationOperation migrationOperation, ManagementCvdInfo cvd, ContainerInfo container, ContainerCharacteristics cc)
        {
            AddRemoveProgram[] addRemovePrograms = cc.MachineInventory.AddRemovePrograms;
            if (addRemovePrograms.Where(program => program.DisplayName.ToLower().Contains(ruleString)).Any())
            {
                return true;
            }
            return false;
        }
    }

    class DotNetCondition : ConditionBase, ICondition
    {
        public DotNetCondition(string ruleString) : base(ruleString) { }

        public bool IsConditionMet(MigrationOperation migrationOperation, ManagementCvdInfo cvd, ContainerInfo container, ContainerCharacteristics cc)
        {
            var searchedV = new DotNetVersion(ruleString, 0u);
            if (cc.MachineInventory.DotNetVersions.Max().CompareTo(searchedV) >= 0)
            {
                return true;
            }
            return false;
        }
    }

    public class MigrationOperation
    {
        public string sourceCvdName;
        public string targetDeviceModel;
        public string newCvdName;
        public ImageIdentifier imageIdentifier;
        public string note;

        public string biMatchFailureErrorString;
    }
} // namespace
