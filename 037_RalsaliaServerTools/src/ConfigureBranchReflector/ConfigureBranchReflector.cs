/*
 * Command-line tool that turns devices into branch reflectors through the management server's
 * admin API. The constructor consumes every argument and checks that the needed options are
 * present, then builds the API proxy. Main then takes one of two paths: a single device from the
 * options, or many devices read from an input CSV. Both paths fill branchReflectorsList first.
 * Each entry is then validated, enabled and configured, and one result row per entry is written to
 * the output CSV. In exclusive mode, every other current branch reflector is then disabled.
 */
using System;
using System.IO;
using System.Linq;

namespace Ralsalia.Server.Tools.ConfigureBranchReflector
{
    using gen = System.Collections.Generic;

    using Ralsalia.Common;
    using Ralsalia.Common.Cli;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Tools.Common;

    [PublicTool]
    class ConfigureBranchReflector
    {
        public BranchReflectorsGlobalParameters globalParameters = new BranchReflectorsGlobalParameters();
        private gen.List<string> argsList;

        private gen.List<BranchReflector> branchReflectorsList = new gen.List<BranchReflector>();

        /// <summary>
        /// All progress messages go through this writer; errors are written directly to
        /// Console.Error.
        /// </summary>
        private System.IO.TextWriter outStream = System.Console.Out;

        /// <summary>
        /// Column positions of an input line; the integer value of each member is used as the list
        /// index when parsing.
        /// </summary>
        public enum CsvFormat
        {
            DeviceId,
            MaxConnections,
            CacheSizeGB,
            Subnets,
            CacheDrive,
        }
        
        public ConfigureBranchReflector(string[] args)
        {
            this.argsList = args.ToList();

            // Each ParseArguments call removes one or two items, so the loop ends once every flag
            // and its value have been consumed.
            while (this.argsList.Count > 0)
            {
                this.ParseArguments();
            }

            // The check runs before the proxy is built, so no server connection is attempted for
            // an incomplete command line.
            if (MissingParameter())
            {
                throw new SyntaxException("Missing parameter");
            }

            globalParameters.serverCfg = new AdminApiProxy(NetUtils.ConstructMgmtAddress(globalParameters.serverAddress));
            globalParameters.adminApiUtils = new AdminApiUtils(globalParameters.serverCfg);
        }

        private bool MissingParameter()
        {
            // Requires a server address and an output file, plus exactly one source. A device id
            // and an input file cannot both be given, because once a server address is present,
            // supplying both counts as missing.
            return globalParameters.serverAddress == null || globalParameters.outputCsvPath == null ||
                   (globalParameters.inputCsvPath == null && globalParameters.deviceId == null) ||
                   (globalParameters.inputCsvPath != null && globalParameters.deviceId != null && globalParameters.serverAddress !=null);
        }

        static void Usage()
        {
            Console.WriteLine( "Usage: {0} [parameters]",
                typeof ( ConfigureBranchReflector ).Name );

            Console.WriteLine("\nSingle Device Parameters:");        
            Console.WriteLine("  -serveraddress <server>            The address of EvteTo Mirage Management server");
            Console.WriteLine("  -deviceid <id>                        Device to define as branch reflector");
            Console.WriteLine("  -maxconnections <connections>      Max connections for branch reflector");
            Console.WriteLine("  -cachesize <size>                  Branch reflector cache size in GB");
            Console.WriteLine("  -subnet <subnets>                  Branch reflector subnets definition");
            Console.WriteLine("  -cacheDrive <drive letter>         Branch reflector cache drive");
            Console.WriteLine("  -outputcsvfile <filename>          Validation details");
            Console.WriteLine();
            Console.WriteLine("  Example : configurebranchreflector -serveraddress 10.20.30.40 -deviceid 10 -maxconnections 10 -subnet 192.168.0.0/16 -subnet 203.0.113.0/24 -cachesize 1 -cacheDrive d -outputcsvfile C:\\output.csv ");
            Console.WriteLine();
            Console.WriteLine("Multiple Devices Parameters:");
            Console.WriteLine("  -serveraddress <server>            The address of EvteTo Mirage Management server");
            Console.WriteLine("  -inputcsvfile <filename>           List of Devices to define as branch reflector");
            Console.WriteLine("    Device format is : Device ID, Max Connection, Cache Size (In GB), Subnets (Seperated by \" \"), cache drive (letter)");
            Console.WriteLine("  -outputcsvfile <filename>          Validation details");
            Console.WriteLine("  -exclusive                        only the machines in the list will be defined as branch reflector (optional)");
            Console.WriteLine();
            Console.WriteLine("  Example : configurebranchreflector -serveraddress 10.20.30.40 -inputcsvfile c:\\file.csv -exclusive -outputcsvfile C:\\output.csv");
        }

        string RemoveFirstArgument()
        {
            // Reached when a flag that takes a value is the last argument, as in "-deviceid" with
            // nothing after it.
            if ( this.argsList.Count == 0 )
            {
                throw new SyntaxException( "Missing argument" );
            }

            string result = this.argsList[ 0 ];
            this.argsList.RemoveAt( 0 );

            return result;
        }

        void ParseArguments()
        {
            string arg = RemoveFirstArgument();
            // Flags are compared lowercased, so "-cacheDrive" from the usage text matches
            // "-cachedrive". "-exclusive" is the only flag that takes no value.
            switch ( ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant()) )
            {
                case "-serveraddress":
                    globalParameters.serverAddress = RemoveFirstArgument();
                    break;
                case "-deviceid":
                    globalParameters.deviceId = RemoveFirstArgument();
                    break;
                case "-maxconnections":
                    globalParameters.maxConnections = RemoveFirstArgument();
                    break;
                case "-cachesize":
                    globalParameters.cacheSizeInGb = RemoveFirstArgument();
                    break;
                case "-subnet":
                    globalParameters.subnets += RemoveFirstArgument() + " ";
                    break;
                case "-cachedrive":
                    globalParameters.cacheDrive = RemoveFirstArgument();
                    break;
                case "-inputcsvfile":
                    globalParameters.inputCsvPath = RemoveFirstArgument();
                    break;
                case "-outputcsvfile":
                    globalParameters.outputCsvPath = RemoveFirstArgument();
                    break;
                case "-exclusive":
                    globalParameters.isExclusive = true;
                    break;
                default:
                    throw new SyntaxException( string.Format( "Unexpected parameter: {0}", arg ) );
            }
        }

        void ParseInputCsv()
        {
            outStream.WriteLine( "Parsing {0}", globalParameters.inputCsvPath );
            if ( !File.Exists( this.globalParameters.inputCsvPath ) )
            {
                throw new SyntaxException( "Input CSV file doesn't exist." );
            }

            using (StreamReader sr = new StreamReader(this.globalParameters.inputCsvPath))
            {
                while (true)
                {
                    string line = sr.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    // Lines starting with # are treated as comments. Any other line that has the
                    // wrong column count throws here, before any server call, so a bad file leaves
                    // the server unchanged.
                    if (!line.StartsWith("#"))
                    {
                        branchReflectorsList.Add(new BranchReflector(line));
                    }
                }
            }
            outStream.WriteLine("Parsed {0} BR config records", branchReflectorsList.Count);
        }

        internal class BranchReflector : IComparable<BranchReflector>
        {
            /// <summary>
            /// Both numeric settings start at -1, but ParseInputLine always overwrites them because
            /// both constructors call it.
            /// </summary>
            public BranchReflectorParameters parameters = new BranchReflectorParameters()
                                                             {
                                                                 maxConnections = -1,
                                                                 cacheSizeInGb = -1,
                                                                 subnets = null
                                                             };
            public BranchReflector(string line)
            {
                this.ParseInputLine( Utils.ParseCsvLineItems(line) );
            }
            
            public BranchReflector(gen.List<string> args)
            {
                this.ParseInputLine(args);
            }

            private void ParseInputLine(gen.IList<string> args )
            {
                // A column-count mismatch aborts the whole run through SyntaxException; no line is
                // skipped.
                if ( args.Count != this.parameters.inputNumOfFields )
                {
                    throw new SyntaxException(
                        string.Format(
                            "Warning: CSV was malformed line. " +
                            "Expected columns: {0} ; Line columns: {1}.",
                            this.parameters.inputNumOfFields,
                            args.Count ) );
                }

                // The device id goes through Convert.ToInt64 and not ConvertToInt32. A non-numeric
                // id therefore raises FormatException, which Main reports as a general exception
                // instead of a syntax error.
                parameters.containerID = new ContainerId( Convert.ToInt64( args[ ( int )CsvFormat.DeviceId ] ) );
                parameters.maxConnections = ConvertToInt32( args[ ( int )CsvFormat.MaxConnections ] );
                parameters.cacheSizeInGb = ConvertToInt32( args[ ( int )CsvFormat.CacheSizeGB ] );
                parameters.subnets = Utils.GetSubnetsAsList( args[ ( int )CsvFormat.Subnets ] );
                parameters.cacheDrive = GetCacheDriveLetter( args[ ( int )CsvFormat.CacheDrive] );
            }

            string GetCacheDriveLetter(string letter)
            {
                // Colons are removed before the length check, so "d", " D: " and "d:" are all
                // accepted, while "dd" or "" is rejected.
                string driveLetter = letter.Trim().Replace(":", "");
                if (driveLetter.Length != 1)
                {
                    throw new SyntaxException(string.Format("{0} is not a valid drive letter", letter));
                }

                return driveLetter;
            }

            public override string ToString()
            {
                return string.Format("ContainerID = {0}, MaxConnections = {1}, CacheSizeGB = {2}, subnets = {3}",
                    parameters.containerID, parameters.maxConnections, parameters.cacheSizeInGb, string.Join(",", parameters.subnets));
            }

            public static int ConvertToInt32(string number)
            {
                try
                {
                    // A null value fails in Trim, and that failure is also caught. A missing value
                    // is therefore reported as SyntaxException too, with an empty number in the
                    // message.
                    number = number.Trim();
                    return Convert.ToInt32(number);
                }
                catch (System.Exception)
                {
                    throw new SyntaxException(string.Format("{0} is not a number", number));
                }
            }

            /// <summary>
            /// Orders reflectors by the numeric container id.
            /// </summary>
            public int CompareTo(BranchReflector other)
            {
                return parameters.containerID.Id.CompareTo( other.parameters.containerID.Id );
            }

            public bool ValidateCacheSize()
            {
                // After parsing, the value can only be -1 if the input itself said -1; any
                // non-numeric input already failed in ConvertToInt32.
                return this.parameters.cacheSizeInGb != -1;
            }
        }

        public static void Main( string[] args )
        {
            try
            {
                ConfigureBranchReflector tool = new ConfigureBranchReflector(args);

                // The constructor ensured exactly one source was given, so a null device id means
                // the CSV path.
                if (tool.IsSingleMachineRequest())
                {
                    tool.ConfigSingleBranchReflector();
                }
                else
                {
                    tool.ConfigBranchReflectors();
                }
            }
            catch ( SyntaxException ex )
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine( "Syntax error: " + ex.Message );
                Console.Error.WriteLine();
                Usage();
            }
            catch ( Exception ex )
            {
                Console.Error.WriteLine( "Caught exception: {0}", ex );
                Console.Error.WriteLine( "Inner exception: {0}", ex.InnerException );
            }
        }

        bool IsSingleMachineRequest()
        {
            return this.globalParameters.deviceId != null;
        }

        private void ConfigSingleBranchReflector()
        {
            // The single device is parsed through the same code as a CSV line, so it gets the same
            // column count, number and drive-letter checks.
            branchReflectorsList.Add(new BranchReflector(globalParameters.GetSingleDeviceArgs()));
            ActivateBranchReflectors();
        }

        void ConfigBranchReflectors()
        {
            if (!File.Exists(globalParameters.inputCsvPath))
            {
                CliConsole.LogError(string.Format("CSV file not found in path: {0} ", globalParameters.inputCsvPath));
                return;
            }

            ParseInputCsv();
            ActivateBranchReflectors();
            // Exclusive mode runs only after activation and after the output file has been
            // written, so the disabling step is not recorded in the CSV.
            if (globalParameters.isExclusive)
            {
                RemoveOtherBranchReflectors(branchReflectorsList);
            }
        }

        void ActivateBranchReflectors()
        {
            // A device that fails validation is skipped, but it stays in the list, so it still
            // gets an output row carrying its warning.
            foreach (var branchReflector in branchReflectorsList)
            {
                if (ValidateBranchReflectors(branchReflector))
                {
                    this.EnableBranchReflector(branchReflector.parameters.containerID);
                    this.ConfigBranchReflector(branchReflector);
                }
            }

            WriteResults();
        }

        void WriteResults()
        {
            // The output file is created or overwritten, with one header row followed by one row
            // per parsed device.
            using (StreamWriter sw = new StreamWriter(globalParameters.outputCsvPath))
            {
                sw.WriteLine("Device ID, Validation Details");
                foreach (var branchReflector in branchReflectorsList)
                {
                    sw.WriteLine(string.Format("{0},{1}",
                        branchReflector.parameters.containerID.Id, branchReflector.parameters.validation));
                }
            }
        }



        /// <summary>
        /// Each call appends exactly one message to validation: the first failed check, or the
        /// success text. The checks run in order: cache size first, then whether the device exists
        /// on the server, so a bad cache size never causes a server lookup.
        /// </summary>
        bool ValidateBranchReflectors(BranchReflector branchReflector)
        {
            if (!branchReflector.ValidateCacheSize())
            {
                branchReflector.parameters.validation += string.Format("Warning: Device ID {0} cache size {1} isn't legal.",
                                                      branchReflector.parameters.containerID, branchReflector.parameters.cacheSizeInGb);
                return false;
            }

            if (!globalParameters.adminApiUtils.IsDeviceIdExist(branchReflector.parameters.containerID))
            {
                branchReflector.parameters.validation += string.Format("Warning: Device ID {0} doesn't exist.", branchReflector.parameters.containerID);
                return false;
            }

            branchReflector.parameters.validation += string.Format("Device ID {0} validated.", branchReflector.parameters.containerID);
            return true;
        }

        void EnableBranchReflector(ContainerId containerId)
        {
            // The server call takes a list, so the single id is wrapped in a one-item list; true
            // enables branch-reflector mode.
            var containerIdListForBranchReflectors = new gen.List<ContainerId>(new[] { containerId });
            globalParameters.serverCfg.EnableBranchReflector(containerIdListForBranchReflectors, true);
        }

        void ConfigBranchReflector(BranchReflector branchReflector)
        {
            globalParameters.serverCfg.ConfigureBranchReflector(branchReflector.parameters.containerID, branchReflector.parameters.maxConnections,
                                                         branchReflector.parameters.cacheSizeInGb, branchReflector.parameters.subnets, branchReflector.parameters.cacheDrive);
        }

        /// <summary>
        /// Every device from the input list is kept, including those that failed validation. All
        /// other reflectors reported by the server are disabled in one call with false.
        /// </summary>
        void RemoveOtherBranchReflectors( gen.IEnumerable<BranchReflector> newBranchReflectors )
        {
            gen.HashSet<ContainerId> allBranchReflectors = this.CreateAllBranchReflectorsSet();
            
            // This is a lazy sequence, so each Contains call below enumerates the input list
            // again.
            var newBranchReflectorsIds = newBranchReflectors.Select( newBr => newBr.parameters.containerID );
            allBranchReflectors.RemoveWhere( br => newBranchReflectorsIds.Contains(br) );
            
            gen.List<ContainerId> branchReflectorsToRemove = new gen.List<ContainerId>();
            branchReflectorsToRemove.AddRange( allBranchReflectors );
            globalParameters.serverCfg.EnableBranchReflector( branchReflectorsToRemove, false );
        }

        gen.HashSet<ContainerId> CreateAllBranchReflectorsSet()
        {
            PageProperties pageProps = this.CreatePagePropertiesForBranchReflectors();

            // The first page is fetched before the loop; each pass adds the current page and then
            // requests the next index. After the last page, one more request is made and its
            // result is not used.
            var currentPage = globalParameters.serverCfg.NextContainers(ContainerType.Valid, pageProps);
            gen.HashSet<ContainerId> result = new gen.HashSet<ContainerId>();

            for (int i = 0; i < currentPage.PageCount; i++)
            {
                AddPageToContainerIdList(currentPage.Elements, result);
                pageProps.PageIndex += 1;
                currentPage = globalParameters.serverCfg.NextContainers(ContainerType.Valid, pageProps);
            }
            return result;
        }

        PageProperties CreatePagePropertiesForBranchReflectors()
        {
            // The only restriction on the query is a single equality filter on the CONTAINER_PROXY
            // property.
            return new PageProperties
                       {
                           Filter =
                               FilterExpressions.Single(
                                   new FilterDescription(ElementProperties.CONTAINER_PROXY,
                                                         QueryFilterOperator.Eq, 1)),
                       };
        }

        void AddPageToContainerIdList( gen.IList<ContainerInfo> elements, gen.HashSet<ContainerId> result )
        {
            foreach ( ContainerInfo c in elements )
            {
                // The result is a set, so a container that appears on more than one page is
                // counted once.
                result.Add( c.ContainerId );
            }
        }
    }
}
