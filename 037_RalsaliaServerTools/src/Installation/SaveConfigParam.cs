/*
 * Command-line tool that copies one configuration key between an executable's config file and the
 * management server's database, or writes a given value to either side. Main picks a handler by
 * the first flag, and each handler turns the errors it expects into exit code 1; anything else
 * reaches Main's catch, is printed and also gives 1. Handlers that talk to the management server
 * keep their proxy in the shared static MgmtServer field. Main's finally block calls
 * CloseConnection on every exit from the try, successful returns included.
 */
using System;
using System.ServiceModel;

using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.Installation
{
    class SaveConfigParam
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = 1;
        private const int ExitCodeUsage = 2;

        /// <summary>
        /// Set by the database and from-database handlers and cleared by CloseConnection; it stays
        /// null for the manual file mode, and then CloseConnection does nothing.
        /// </summary>
        static private Management.Common.IAdminApi MgmtServer = null;

        static void PrintUsage()
        {
            Console.WriteLine("Saves setting pair (key, value) into config file or database ");
            Console.WriteLine("Usage: {0} -ToDatabaseFromFile <mgmt-address> <exe-config-file-name> <key>", typeof(SaveConfigParam).Name);
            Console.WriteLine("\t\t  {0} -ToDatabaseManually <mgmt-address> <key> <value>", typeof(SaveConfigParam).Name);
            Console.WriteLine("\t\t  {0} -ToFileFromDatabase <exe-config-file-name> <mgmt-address> <key>", typeof(SaveConfigParam).Name);
            Console.WriteLine("\t\t  {0} -ToFileManually <exe-config-file-name> <key> <value>", typeof(SaveConfigParam).Name);
        }

        /// <summary>
        /// Every mode takes exactly four arguments, the flag plus three values, so any other count
        /// is rejected before a flag is examined.
        /// </summary>
        public static int Main(string[] args)
        {
            //Check for correct # of args
            if (args.Length != 4)
            {
                //incorrect # of args were passed back
                PrintUsage();
                return ExitCodeUsage;
            }

            try
            {
                // Flags are compared case-insensitively under the current culture, so
                // -todatabasefromfile also matches; the first match returns and the later checks
                // are skipped.
                if (String.Equals(args[0], "-ToDatabaseFromFile", StringComparison.CurrentCultureIgnoreCase))
                {
                    return SetParamsToDatabaseFromFile(args);
                }

                if (String.Equals(args[0], "-ToDatabaseManually", StringComparison.CurrentCultureIgnoreCase))
                {
                    return SetParamsToDatabaseManually(args);
                }

                if (String.Equals(args[0], "-ToFileFromDatabase", StringComparison.CurrentCultureIgnoreCase))
                {
                    return SetParamsTofFileFromDatabase(args);
                }

                if (String.Equals(args[0], "-ToFileManually", StringComparison.CurrentCultureIgnoreCase))
                {
                    return SetParamsToFileManually(args);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                return ExitCodeFailure;
            }
            finally
            {
                // Runs after every return inside the try and after the catch, so a proxy created
                // by a handler is closed even when the handler failed.
                CloseConnection();
            }

            // Reached only when no flag matched; by then the finally block has already run with
            // MgmtServer still null.
            PrintUsage();
            return ExitCodeUsage;
        }

        /// <summary>
        /// Writes the value into the config file of the executable at args[1]; a
        /// ConfigurationErrorsException from the write is reported as a missing executable with
        /// exit code 1.
        /// </summary>
        private static int SetParamsToFileManually(string[] args)
        {
            //1st argv is the executable target file name.
            string fileTargetPath = args[1];

            //2nd argv is the param key in the config file.
            string key = args[2];

            //3rd argv is the param value in the config file.
            string value = args[3];

            try
            {
                ConfigurationManagerUtils.WriteParamToConfig(fileTargetPath, key, value);
            }
            catch (System.Configuration.ConfigurationErrorsException)
            {
                Console.WriteLine("Executable file {0} doesn't exist", fileTargetPath);
                return ExitCodeFailure;
            }
            return ExitCodeSuccess;
        }

        /// <summary>
        /// Reads the key's value from the management server, then writes it into the executable's
        /// config file. An unreachable endpoint or any FaultException returns 1 before the file is
        /// touched, so a failed read never writes a value.
        /// </summary>
        private static int SetParamsTofFileFromDatabase(string[] args)
        {
            //1st argv is the executable target file name.
            string fileTargetPath = args[1];

            //2nd argv is the management server hostname.
            string mgmtHostAddress = args[2];

            //3rd argv is the param key in the database.
            string key = args[3];

            //value will be read from database by management server, according to the key
            MgmtServer = new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtHostAddress));
            string value;
            try
            {
                value = MgmtServer.GetConfigParam(key);
            }
            catch (EndpointNotFoundException)
            {
                Console.WriteLine("Management Server is not reachable at {0}", mgmtHostAddress);
                return ExitCodeFailure;
            }
            catch (FaultException)
            {
                Console.WriteLine(fileTargetPath);
                return ExitCodeFailure;
            }
            try
            {
                ConfigurationManagerUtils.WriteParamToConfig(fileTargetPath, key, value);
            }
            catch (System.Configuration.ConfigurationErrorsException)
            {
                Console.WriteLine("Executable file {0} doesn't exist", fileTargetPath);
                return ExitCodeFailure;
            }
            return ExitCodeSuccess;
        }

        /// <summary>
        /// Sends args[3] as the value of args[2] to the management server at args[1]; only
        /// EndpointNotFoundException is handled here, and other communication errors go up to Main.
        /// </summary>
        private static int SetParamsToDatabaseManually(string[] args)
        {
            //1st argv is the managemnet server hostname.
            string mgmtHostAddress = args[1];

            //2nd argv is the param key in the database.
            string key = args[2];

            //3rd argv is the param value in the database.
            string value = args[3];
            try
            {
                return SetConfigParamsInDatabase(mgmtHostAddress, key, value);
            }
            catch (EndpointNotFoundException)
            {
                Console.WriteLine("Management Server is not reachable at {0}", mgmtHostAddress);
                return ExitCodeFailure;
            }
        }

        /// <summary>
        /// Creates a new proxy, replacing whatever MgmtServer held, and sends a one-entry
        /// dictionary to SetConfigParams. A LicenseFault from the service gives exit code 1; other
        /// faults propagate to the caller.
        /// </summary>
        private static int SetConfigParamsInDatabase(string hostAddress, string key, string value)
        {
            MgmtServer = new AdminApiProxy(NetUtils.ConstructMgmtAddress(hostAddress));
            try
            {
                System.Collections.Generic.Dictionary<string, string> paramsToSet = new System.Collections.Generic.Dictionary<string, string>();
                paramsToSet[key] = value;
                MgmtServer.SetConfigParams(paramsToSet);
            }
            catch (FaultException<LicenseFault>)
            {
                Console.WriteLine("You need to install EvteTo Mirage License in order to set configuration parameters into database");
                return ExitCodeFailure;
            }
            return ExitCodeSuccess;
        }

        /// <summary>
        /// Reads the key from the executable's config file and stores it through
        /// SetConfigParamsInDatabase; a ConfigurationErrorsException from the read returns 1 before
        /// anything is sent.
        /// </summary>
        private static int SetParamsToDatabaseFromFile(string[] args)
        {
            //1st argv is the management server hostname.
            string mgmtHostAddress = args[1];

            //2nd argv is the executable source file name .
            string fileTargetPath = args[2];

            //3rd argv is the param key in the database.
            string key = args[3];

            string value;
            MgmtServer = new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtHostAddress));
            try
            {
                value = ConfigurationManagerUtils.ReadParamFromConfig(fileTargetPath, key);
            }
            catch (System.Configuration.ConfigurationErrorsException)
            {
                Console.WriteLine("Executable file {0} doesn't exist", fileTargetPath);
                return ExitCodeFailure;
            }

            try
            {
                return SetConfigParamsInDatabase(mgmtHostAddress, key, value);
            }
            catch (EndpointNotFoundException)
            {
                Console.WriteLine("Management Server is not reachable at {0}", mgmtHostAddress);
                return ExitCodeFailure;
            }
        }

        /// <summary>
        /// Closes the proxy through the concrete AdminApiProxy type and clears the field; any
        /// exception from closing is swallowed so it cannot replace the exit code Main is
        /// returning.
        /// </summary>
        private static void CloseConnection()
        {
            try
            {
                if (MgmtServer != null)
                {
                    ((AdminApiProxy)MgmtServer).Close();
                    MgmtServer = null;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
