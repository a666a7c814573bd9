/*
 * Turns command-line tokens into a MassCVDCommandParams for the mass CVD command.
 * CreateInputParamsForLogic runs three steps in a fixed order over shared fields: reset defaults,
 * consume tokens and check them, then build the result. Parsing removes one option and its value
 * at a time from a working list, so options may come in any order, and a repeated option keeps its
 * last value. The checks throw SyntaxException on the first failure and can create empty error and
 * processed files. Building the result reads the first CVD ids from the input file.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.MassCVDCommand
{
    public class MassCVDCommandArgumentHandler
    {
        /// <summary>
        /// Required; it stays null unless -serveraddress is given, which the checks reject.
        /// </summary>
        private string serverAddress;
        /// <summary>
        /// None marks the type as not given and is rejected by the checks.
        /// </summary>
        private MassCVDCommandType commandType;
        /// <summary>
        /// Must be at least 1; it is also passed when the first CVD ids are read.
        /// </summary>
        private int numberOfConcurrentCVDs;
        private string inputCVDListPath;
        /// <summary>
        /// An empty string means no processed file was requested.
        /// </summary>
        private string processedCVDListPath;
        /// <summary>
        /// An empty string means no error file was requested.
        /// </summary>
        private string errorCVDListPath;
        /// <summary>
        /// Defaults to 1; zero is allowed, negatives are rejected.
        /// </summary>
        private int commandIntervalInSeconds; 
        private bool isDryRun;

        public MassCVDCommandParams CreateInputParamsForLogic(string[] args)
        {
            // serverAddress and inputCVDListPath are not reset here, so on a reused handler they
            // keep the values from the previous call.
            InitParams();
            ParseParams(args);
            return ProcessParams();
        }

        private void InitParams()
        {
            commandType = MassCVDCommandType.None;
            numberOfConcurrentCVDs = 0;
	        commandIntervalInSeconds = 1;
            errorCVDListPath = "";
            processedCVDListPath = "";
            isDryRun = false;
        }

        private void ParseParams(IEnumerable<string> args)
        {
            // Working copy that ParseArguments shrinks; the caller's array is left unchanged.
            List<string> argsList = args.ToList();

            // Each pass consumes one option plus its value, if it takes one, so the list empties
            // or an exception ends the loop.
            while (argsList.Count > 0)
            {
                ParseArguments(argsList);
            }

            // Checks run after all tokens are read, so they see the final value of each option.
            ParamsSanity();
        }

        private MassCVDCommandParams ProcessParams()
        {
            var massCVDCommandParams = new MassCVDCommandParams
            { 
                cvdIds = MassCVDCommandUtils.WithdrawFirstCVDsFromList(inputCVDListPath, numberOfConcurrentCVDs, isDryRun),
                serverAddress = serverAddress,
                commandType = commandType,
                errorCVDListPath = errorCVDListPath,
                processedCVDListPath = processedCVDListPath,
                commandIntervalInSeconds = commandIntervalInSeconds,
                isDryRun = isDryRun
            };

            return massCVDCommandParams;
        }

        private void ParamsSanity()
        {
            // Checks run in this order, and the first failure's message is the one reported.
            if (serverAddress == null)
            {
                throw new SyntaxException("Management server address missing");
            }
            if (commandType == MassCVDCommandType.None)
            {
                throw new SyntaxException("Command type missing");
            }
            // For example, -concurrentcvd 0 fails here even though it parsed as a number.
            if (numberOfConcurrentCVDs < 1)
            {
                throw new SyntaxException("Number of CVDs must be positive");
            }
            if (string.IsNullOrEmpty(inputCVDListPath))
            {
                throw new SyntaxException("Input file missing");
            }
            // Zero passes this check; only negative intervals are rejected.
            if (commandIntervalInSeconds < 0)
            {
                throw new SyntaxException("Command interval must be positive");
            }
            if (!MassCVDCommandUtils.IsFileExists(inputCVDListPath))
            {
                throw new SyntaxException("Cannot find input CVD file");
            }
            // The existence check comes first, so a missing file reports "Cannot find" rather than
            // a lock error.
            if (MassCVDCommandUtils.IsFileLocked(inputCVDListPath, false))
            {
                throw new SyntaxException("Cannot open input CVD file for reading");
            }
            // An optional output file that already exists must be openable for writing; a missing
            // one is created empty now, before any command runs.
            if (errorCVDListPath != "")
            {
                if (MassCVDCommandUtils.IsFileExists(errorCVDListPath))
                {
                    if (MassCVDCommandUtils.IsFileLocked(errorCVDListPath, true))
                    {
                        throw new SyntaxException("Cannot open error CVD file for writing");
                    }
                }
                else
                {
                    MassCVDCommandUtils.CreateEmptyFile(errorCVDListPath);
                }
            }
            if (processedCVDListPath != "")
            {
                if (MassCVDCommandUtils.IsFileExists(processedCVDListPath))
                {
                    if (MassCVDCommandUtils.IsFileLocked(processedCVDListPath, true))
                    {
                        throw new SyntaxException("Cannot open processed CVD file for writing");
                    }
                }
                else
                {
                    MassCVDCommandUtils.CreateEmptyFile(processedCVDListPath);
                }
            }

        }

        private static string RemoveFirstArgument(List<string> argsList)
        {
            // A value option given as the last token, such as a trailing -inputfile, ends here
            // with "Missing argument".
            if (argsList.Count == 0)
            {
                throw new SyntaxException("Missing argument");
            }

            string arg = argsList[0];
            argsList.RemoveAt(0);

            return arg;
        }

        private void ParseArguments(List<string> argsList)
        {
            string param = RemoveFirstArgument(argsList);

            // Options are lowercased before matching, so -ServerAddress and -serveraddress are the
            // same option.
            switch (ToolsEntryPoint.FixScpecialCharacters(param.ToLowerInvariant()))
            {
                case ("-serveraddress"):
                    serverAddress = RemoveFirstArgument(argsList);
                    break;

                case ("-commandtype"):
                    commandType = ParseCommandType(RemoveFirstArgument(argsList));
                    break;

                case ("-concurrentcvd"):
                    // Non-numeric or out-of-range text makes Convert.ToInt32 throw; the catch also
                    // covers a missing value, so "-concurrentcvd" as the last token reports "must
                    // be a number" rather than "Missing argument".
                    try
                    {
                        numberOfConcurrentCVDs = Convert.ToInt32(RemoveFirstArgument(argsList));
                    }
                    catch (Exception)
                    {
                        throw new SyntaxException("Number of concurrent CVDs must be a number");
                    }
                    break;

                case ("-inputfile"):
                    inputCVDListPath = RemoveFirstArgument(argsList);
                    break;

                case ("-errorfile"):
                    errorCVDListPath = RemoveFirstArgument(argsList);
                    break;

                case ("-processedfile"):
                    processedCVDListPath = RemoveFirstArgument(argsList);
                    break;

                case ("-commandinterval"):
                    try
                    {
                        // As with -concurrentcvd, a bad or missing value is reported as "Command
                        // interval must be a number".
                        commandIntervalInSeconds = Convert.ToInt32(RemoveFirstArgument(argsList));
                    }
                    catch (Exception)
                    {
                        throw new SyntaxException("Command interval must be a number");
                    }
                    break;

                case ("-dryrun"):
                    // A flag with no value, so no further token is consumed.
                    isDryRun = true;
                    break;

                default:
                    // The message shows the option as typed, before lowercasing.
                    throw new SyntaxException(String.Format("Unexpected parameter: {0}", param));
            }
        }

        private MassCVDCommandType ParseCommandType(string commandTypeToParse)
        {
            // Matching ignores case: ArchiveCVD, archivecvd and ARCHIVECVD all give
            // MassCVDCommandType.ArchiveCVD.
            switch (ToolsEntryPoint.FixScpecialCharacters(commandTypeToParse.ToLowerInvariant()))
            {
                case ("deletecvd"):
                    return MassCVDCommandType.DeleteCVD;

                case ("archivecvd"):
                    return MassCVDCommandType.ArchiveCVD;

                case ("deletearchive"):
                    return MassCVDCommandType.DeleteArchive;

                default:
                    throw new SyntaxException(String.Format("Unexpected command type: {0}", commandTypeToParse));
            }
        }
    }
}
