/*
 * Entry point for a console tool that takes a server address and either runs one command (-c),
 * runs each line of a script file (-s), or opens an interactive shell backed by a history file.
 * Main configures logging, checks the argument count and switch, and resolves the host before it
 * builds an AdminCli. Failures become negative ErrorCodes values, except management faults, which
 * return the fault's minor code. Once construction has been attempted, the finally block shuts
 * down any AdminCli that was created, whichever path ends Main.
 */
namespace Ralsalia.Server.Admin
{
    using System;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;

    using System.ServiceModel;

    using Ralsalia.Common;
    using Ralsalia.Common.Cli;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Log;
    using Ralsalia.Management.Common;

    using log4net;
    using log4net.Config;
    using Ralsalia.Common.Exceptions;

    using Environment = System.Environment;

    /// <summary>
    /// Management interface CLI
    /// </summary>
    public partial class AdminCliShell
    {
        /// <summary>
        /// List of possible API error codes
        /// </summary>
        public enum ErrorCodes
        {
            /// <summary>
            /// Used as process exit codes: zero for success and negative values for failures,
            /// though the fault path in Main returns the server's minor code, which may fall
            /// outside this set.
            /// </summary>
            Success = 0,
            UnableToResolveHost = -1,
            NoParameters = -2,
            InvalidNumberOfParameters = -3,
            InvalidOptionSwitch = -4,
            EndpointNotFound = -5,
            GeneralError = -6
        };

        /// <summary>
        /// Prints the commandline usage
        /// </summary>
        private static void PrintUsage()
        {
            // Usage goes to standard error, not standard output.
            Console.Error.WriteLine("Usage:");
            Console.Error.WriteLine("  Interactive shell: Ralsalia.Server.Cli.exe <serverAddress>");
            Console.Error.WriteLine("  Single command: Ralsalia.Server.Cli.exe <serverAddress> -c <command>");
            Console.Error.WriteLine("  CLI script: Ralsalia.Server.Cli.exe <serverAddress> -s <script file>");
        }

        /// <summary>
        /// Resolves a string to an ip address
        /// </summary>
        /// <param name="host">the host to resolve</param>
        /// <returns>True if the address is valid. False otherwise.</returns>
        private static bool ValidateHost(string host)
        {
            try
            {
                // Succeeds only if resolution does not throw and the result is not IPAddress.Any;
                // an exception is logged with its message and also yields false.
                var ip = NetUtils.ResolveIpAddress(host);
                if (ip != IPAddress.Any)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                CliConsole.LogError(string.Format("Unable to resolve '{0}' - {1}", host, ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Executes the admin CLI.
        /// </summary>
        /// <param name="args">the arguments</param>
        /// <returns>the result of the execution</returns>
        public static int Main(string[] args)
        {
            Macros.SetMacro(Macros.ApplicationName, ConfigNames.ConstEnvConfigDir, "Server");

            // Logging is configured and console appenders turned off before the first CliConsole
            // message below.
            XmlConfigurator.Configure();
            DisableConsoleAppenders();

            CliConsole.LogInfo("Ralsalia Server Management Console");
            CliConsole.LogInfo("Warning: This interface is not officially supported");

            // With no arguments at all the exit code is -2.
            if (args.Length < 1)
            {
                CliConsole.LogError("Error: no parameters.");
                PrintUsage();
                return (int)ErrorCodes.NoParameters;
            }

            var server = args[0];

            string command = null;
            string script = null;

            if (args.Length > 1)
            {
                // Only one or three arguments are accepted: two or four arguments both exit with
                // -3.
                if (args.Length != 3)
                {
                    CliConsole.LogError("Error: invalid number of parameters.");
                    PrintUsage();
                    return (int)ErrorCodes.InvalidNumberOfParameters;
                }

                var arg = args[1];

                // The switch is compared in lower case, so "-C" and "-S" also work, and only one
                // of command or script is ever set.
                switch (arg.ToLower())
                {
                    case "-c":
                        command = args[2];
                        break;
                    case "-s":
                        script = args[2];
                        break;
                    default:
                        CliConsole.LogError("Error: invalid option switch.");
                        PrintUsage();
                        return (int)ErrorCodes.InvalidOptionSwitch;
                }
            }

            // The host is resolved before any AdminCli is built, so an unresolvable address exits
            // with -1 without creating a connection.
            if (!ValidateHost(server))
            {
                return (int)ErrorCodes.UnableToResolveHost;
            }

            // Stays null if construction throws, which tells the finally block there is nothing to
            // shut down.
            AdminCli shell = null;

            try
            {
                // The configuration provider is set before the AdminCli is constructed.
                ConfigEnvironment.SetProvider(new ConfigFileEnvironmentProvider());
                shell = new AdminCli(server);

                // Precedence is command, then script, then the interactive shell when neither
                // switch was given.
                if (command != null)
                {
                    CliConsole.LogDebug(string.Format("Running command: {0}", command));
                    shell.ProcessCommand(command);
                }
                else if (script != null)
                {
                    CliConsole.LogDebug(string.Format("Running script: {0}", script));
                    RunScript(shell, script);
                }
                else
                {
                    CliConsole.LogInfo("Entering shell mode.");

                    using (var cli = new CliConsole(shell, UserHistoryFile()))
                    {
                        cli.EnterShell();
                    }
                }
            }
            catch (FaultException<ManagementServerFaultCode> error)
            {
                CliConsole.LogError(string.Format("Error: {0}", ExceptionUtils.ExceptionToString(error)));
                CliConsole.LogDebug(string.Format("{0}", error.StackTrace));
                // The exit code comes from the fault detail's minor code rather than from
                // ErrorCodes.
                return (int)error.Detail.MinorCode;
            }
            catch (EndpointNotFoundException error)
            {
                CliConsole.LogError(string.Format("Connection error: {0}", error.Message));
                CliConsole.LogDebug(string.Format("{0}", error.StackTrace));
                return (int)ErrorCodes.EndpointNotFound;
            }
            catch (Exception error)
            {
                CliConsole.LogError(string.Format("Unhandled error: {0}", error.Message));
                CliConsole.LogError(string.Format("Exception details: {0}", ExceptionUtils.ExceptionToString(error)));
                CliConsole.LogDebug(string.Format("{0}", error.StackTrace));
                return (int)ErrorCodes.GeneralError;
            }
            finally
            {
                // Runs even after a catch block has returned, so shutdown happens after the exit
                // code has already been chosen.
                if (shell != null)
                {
                    shell.Shutdown();
                }
            }

            return (int)ErrorCodes.Success;
        }

        private static string UserHistoryFile()
        {
            // The path is formed by appending a fixed relative string to the ApplicationData
            // folder by plain concatenation.
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return folder + @"" + @"Local\EvteTo\Mirage\cli.history";
        }

        private static void RunScript(AdminCli config, string script)
        {
            // Reads the script line by line; each non-empty line is handed to ProcessCommand as a
            // separate command.
            TextReader tr = new StreamReader(new FileStream(script, FileMode.Open, FileAccess.Read, FileShare.Read));

            string line;
            while ((line = tr.ReadLine()) != null)
            {
                // Only zero-length lines are skipped, so a line of spaces is still passed on as a
                // command.
                if (line.Length == 0)
                    continue;
                CliConsole.LogInfo(string.Format("Running command: {0}", line));
                try
                {
                    config.ProcessCommand(line);
                }
                catch (Exception error)
                {
                    // The first failing command stops the script, so later lines never run; the
                    // exception is not rethrown, so Main still returns Success.
                    CliConsole.LogError(string.Format("Unnhandled exception processing command {0}. Error: {1}.", line, error.Message));
                    CliConsole.LogDebug(string.Format("Exception Details: {0}", ExceptionUtils.ExceptionToString(error)));
                    break;
                }
            }

            // Logged both at end of file and after an early stop caused by a failing command.
            CliConsole.LogDebug("End of script reached, exiting");
        }
    }
}
