/*
 * Turns a command-line argument list into a MassOperationParameters object and later fills in the
 * domain join credentials. The constructor sets defaults, then keeps consuming arguments from the
 * front of the list through ParseArguments until the list is empty. It then rejects the result if
 * the input CSV path, output CSV path or server address was never given. SetUsernameAndPassword is
 * a separate step the caller runs after construction. It either fetches both credentials from the
 * server's config or prompts for a missing password and scrambles both, and then requires both to
 * be non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.MassOperation
{
    public class ArgumentsParser
    {
        /// <summary>
        /// This holds the caller's own list, not a copy. Parsing removes items from it, so the list
        /// is empty once the constructor returns normally.
        /// </summary>
        List<string> argsList;
        /// <summary>
        /// ParseArguments builds this up and Parameters exposes it. SetUsernameAndPassword later
        /// overwrites its two credential fields.
        /// </summary>
        MassOperationParameters parameters;

        public ArgumentsParser(List<string> argsList)
        {
            this.argsList = argsList;
            // No switch in ParseArguments sets blocking or preOperationCommand, so both keep the
            // values given here.
            parameters = new MassOperationParameters()
            {
                shouldIgnoreWarnings = false,
                validate = false,
                downloadAndApply = false,
                blocking = false,
                preOperationCommand = null
            };
            // Each pass removes a switch and, for switches that take a value, that value too. For
            // example, ["-inputCsv", "a.csv", "-validate"] takes two passes: the first removes two
            // items and the second removes one.
            while (argsList.Count > 0)
            {
                ParseArguments();
            }

            // Only these three values are required. A switch given with an empty string as its
            // value still counts as present, because only null is tested.
            if (MissingParameter())
            {
                throw new SyntaxException("Missing parameter");
            }
        }

        public MassOperationParameters Parameters
        {
            get
            {
                return parameters;
            }
        }

        /// <summary>
        /// The four placeholders in the CSV format line are filled with the column lists for the
        /// four operation types, in the order they are named.
        /// </summary>
        public static void PrintUsage(string toolName)
        {
            Console.WriteLine("Usage: {0} [parameters]", toolName);
            Console.WriteLine("Parameters:");
            Console.WriteLine("  -inputCsv <filename>                       Migration CSV input file");
            Console.WriteLine("    CSV format is:\n    MassWin7Migration - {0}\n    MassUserProfileMigration - {1}\n    MassProvisioning - {2}\n    MassMigration - {3}", 
    "Machine Name, New Machine Name, Base Layer ID, Base Layer Version, Domain(optional), OU(optional, \"none\" for empty)," +
            "App Layers (separated by ';', example: 1 1.0; 2 2.1;)",
    "Machine Name, Pending Machine Name, New Machine Name, Domain(optional), OU(optional, \"none\" for empty), Policy ID, Policy Version, Volume(optional)",
    "Machine Name, New Machine Name, Base Layer ID, Base Layer Version, Domain(optional), OU(optional, \"none\" for empty), Policy ID, Policy Version, Volume(optional)",
    "Machine Name, Machine Model, New Machine Name, Base Layer ID, Base Layer Version, Domain(optional), OU(optional, \"none\" for empty), Note(optional, \"none\" for empty)");
            Console.WriteLine("  -outputCsv <filename>                      Migration CSV output file");
            Console.WriteLine("  -serverAddress <server>                    The address of EvteTo Mirage Management server");
            Console.WriteLine("  -domainJoinUsername <username>             A fully qualified domain join username (optional), otherwise, quering server domain username");
            Console.WriteLine("  -domainJoinPassword <password>             Domain join password (optional). otherwise, querying server domain password");
            Console.WriteLine("  -domainJoinDomain <domain>                 Domain to join (optional)");
            Console.WriteLine("  -domainJoinOU <ou>                         OU to join (optional, \"none\" for empty)");
            Console.WriteLine("  -collectionName <name>                     Name for migrated CVDs collection (optional), otherwise, adding to auto-generated collection.");
            Console.WriteLine("  -collectionDescription <desc>              Description for migrated CVDs collection (optional).");
            Console.WriteLine("  -ignoreWarnings                            Should ignore warnings (optional)");
            Console.WriteLine("  -validate                                  Validate the inputCsv and create outputCsv without migrating (optional)");
            Console.WriteLine("  -downloadAndApply                          Download and apply the win7 BI (optional)");
            Console.WriteLine("  -targetDeviceNamePrefix <name prefix>      Only devices with names starting with the specified prefix are used (optional)");
        }

        private bool MissingParameter()
        {
            return parameters.inputCsvPath == null || parameters.outputCsvPath == null || parameters.serverAddress == null;
        }

        /// <summary>
        /// When no username is given, both values come from the server and any -domainJoinPassword
        /// value is replaced. When a username is given, the password is prompted for only if it is
        /// missing, and then both values are scrambled.
        /// </summary>
        public void SetUsernameAndPassword(AdminApiProxy adminApi)
        {
            // IsNullOrEmpty makes an empty -domainJoinUsername value behave the same as leaving
            // the switch out.
            if (String.IsNullOrEmpty(parameters.domainJoinUsername))
            { 
                GetUsernameAndPasswordFromServer(adminApi); 
            }
            else
            {
                GetPasswordFromUserIfNotInserted();
                ScrambleUsernameAndPassword();
            }

            // This check also runs after the server path, so empty values returned by
            // GetConfigParam end in a SyntaxException here.
            CheckIfUsernameAndPasswordAreNotEmpty();
        }

        private void CheckIfUsernameAndPasswordAreNotEmpty()
        {
            if (String.IsNullOrEmpty(parameters.domainJoinUsername))
            {
                throw new SyntaxException("Invalid or empty domain join username");
            }

            if (String.IsNullOrEmpty(parameters.domainJoinPassword))
            {
                throw new SyntaxException("Invalid or empty domain join password");
            }
        }

        /// <summary>
        /// The values are stored as returned and are not passed through Scrambler, unlike the
        /// command-line path.
        /// </summary>
        private void GetUsernameAndPasswordFromServer(AdminApiProxy adminApi)
        {
            parameters.domainJoinPassword = adminApi.GetConfigParam("jdap");
            parameters.domainJoinUsername = adminApi.GetConfigParam("jdau");
        }

        /// <summary>
        /// A single Scrambler instance handles both values, and its results overwrite the typed
        /// values in parameters.
        /// </summary>
        private void ScrambleUsernameAndPassword()
        {
            Scrambler s = new Scrambler();
            parameters.domainJoinPassword = s.Scramble(parameters.domainJoinPassword);
            parameters.domainJoinUsername = s.Scramble(parameters.domainJoinUsername);
        }

        /// <summary>
        /// A password already supplied with -domainJoinPassword skips the prompt.
        /// </summary>
        private void GetPasswordFromUserIfNotInserted()
        {
            if (!String.IsNullOrEmpty(parameters.domainJoinPassword))
            {
                return;
            }

            Console.Write("Please type domain join password: ");
            parameters.domainJoinPassword = ReadPassword();
            // Enter is never echoed by ReadPassword, so this moves the cursor off the row of
            // asterisks.
            Console.WriteLine();
        }

        /// <summary>
        /// Reads keys without echo until Enter is pressed, printing '*' for each kept key.
        /// Backspace pops the last character and erases one asterisk by stepping back, writing a
        /// space and stepping back again. Backspace on empty input is ignored. For example, typing
        /// a, b, Backspace, c leaves the stack as c over a, and the method returns "ac".
        /// </summary>
        private static string ReadPassword()
        {
            Stack<string> stack = new Stack<string>();
            for (ConsoleKeyInfo key = Console.ReadKey(true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(true))
            {
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (stack.Count > 0)
                    {
                        Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop); //back
                        Console.Write(" "); //delete
                        Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop); //back
                        stack.Pop();
                    }
                }
                else
                {
                    Console.Write("*");
                    stack.Push(key.KeyChar.ToString());
                }
            }

            // Stack.ToArray lists the newest item first, so reversing the array restores the
            // typing order.
            string[] t = stack.ToArray();
            Array.Reverse(t);
            return String.Join(String.Empty, t);
        }

        /// <summary>
        /// Throws "Missing argument" when a switch that needs a value comes last, for example when
        /// the arguments end with "-outputCsv".
        /// </summary>
        private string RemoveFirstArgument()
        {
            if (argsList.Count == 0)
            {
                throw new SyntaxException("Missing argument");
            }

            var retVal = argsList[0];
            argsList.RemoveAt(0);
            return retVal;
        }

        private void ParseArguments()
        {
            var arg = RemoveFirstArgument();
            // Matching ignores case because the argument is lowercased before the
            // special-character fix. The error message below still shows the argument as the user
            // typed it.
            string fixedArg = ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant());

            switch (fixedArg)
            {
                case "-inputcsv":
                    parameters.inputCsvPath = RemoveFirstArgument();
                    break;
                case "-outputcsv":
                    parameters.outputCsvPath = RemoveFirstArgument();
                    break;
                case "-domainjoinusername":
                    parameters.domainJoinUsername = RemoveFirstArgument();
                    break;
                case "-domainjoinpassword":
                    parameters.domainJoinPassword = RemoveFirstArgument();
                    break;
                case "-domainjoindomain":
                    parameters.domainJoinDomain = RemoveFirstArgument();
                    break;
                case "-domainjoinou":
                    parameters.domainJoinOU = RemoveFirstArgument();
                    break;
                case "-serveraddress":
                    parameters.serverAddress = RemoveFirstArgument();
                    break;
                case "-collectionname":
                    parameters.newCollectionName = RemoveFirstArgument();
                    break;
                case "-collectiondescription":
                    parameters.newCollectionDescription = RemoveFirstArgument();
                    break;
                // Flag switches take no value. Any switch may be repeated, and a later value
                // overwrites an earlier one.
                case "-validate":
                    parameters.validate = true;
                    break;
                case "-downloadandapply":
                    parameters.downloadAndApply = true;
                    break;
                case "-ignorewarnings":
                    parameters.shouldIgnoreWarnings = true;
                    break;
                case "-targetdevicenameprefix":
                    parameters.targetDeviceNamePrefix = RemoveFirstArgument();
                    break;
                // An unknown token, including a stray value with no switch before it, aborts the
                // whole parse.
                default:
                    throw new SyntaxException(String.Format("Unexpected parameter: {0}", arg));
            }
        }
    }
}
