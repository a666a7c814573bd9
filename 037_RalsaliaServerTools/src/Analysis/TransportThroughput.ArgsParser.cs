/*
 * Turns the command line into a server or client configuration for the throughput tool. The
 * constructor reads the mode word through ParseOpMode, then fills one parameter object: a port for
 * server mode, or leading dash options followed by server name, port and client count for client
 * mode. Malformed input prints an error to stderr and calls UsageAndExit, which ends the process
 * instead of returning.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Agent.TransportThroughputTest;

namespace Ralsalia.Server.Tools.Analysis
{
    public partial class TransportThroughput
    {

        private sealed class ArgsParser
        {
            public enum OpMode : int
            {
                ServerMode,
                ClientMode
            }

            public sealed class ServerParams
            {
                public int portNumber;
            }

            public OpMode opMode;
            public readonly ServerParams serverParams;
            public readonly ClientParams clientParams;
            
            /// <summary>
            /// Only the field for the chosen mode is assigned and the other stays null, so callers
            /// must check opMode before reading serverParams or clientParams.
            /// </summary>
            public ArgsParser(IList<string> args)
            {
                ParseOpMode(args);
                if (OpMode.ServerMode == opMode)
                {
                    // Server mode takes the mode word plus one port, so "server 8888" gives a
                    // count of 2.
                    if (2 != args.Count)
                    {
                        Console.Error.WriteLine("Wrong argument count");
                        UsageAndExit();
                    }
                    serverParams = new ServerParams() { portNumber = int.Parse(args[1]) };
                }
                else
                {
                    int argIndex = 1;
                    clientParams = new ClientParams();
                    // Options are read while the current argument starts with '-', so they must
                    // come before the server name; the loop stops at the first positional argument
                    // and leaves argIndex pointing at it.
                    for (; argIndex < args.Count && args[argIndex][0] == '-'; argIndex++)
                    {
                        // Lowercasing makes option names case-insensitive, so "-KBperclient" as
                        // shown in the usage text matches "-kbperclient".
                        switch (args[argIndex].ToLower())
                        {
                            case "-kbperclient":
                                // Each valued option needs a following argument; the pre-increment
                                // in the parse reads that value and also skips it, so the loop's
                                // own increment lands on the next option.
                                if (argIndex + 1 >= args.Count)
                                {
                                    Console.Error.WriteLine("Missing argument for parameter: {0}", args[argIndex]);
                                    UsageAndExit();
                                }
                                clientParams.kBtransferPerClient = long.Parse(args[++argIndex]);
                                break;
                            case "-timeoutsec":
                                if (argIndex + 1 >= args.Count)
                                {
                                    Console.Error.WriteLine("Missing argument for parameter: {0}", args[argIndex]);
                                    UsageAndExit();
                                }
                                clientParams.maxTimeout = int.Parse(args[++argIndex]);
                                break;
                            case "-chunksize":
                                if (argIndex + 1 >= args.Count)
                                {
                                    Console.Error.WriteLine("Missing argument for parameter: {0}", args[argIndex]);
                                    UsageAndExit();
                                }
                                clientParams.chunkSizeInBytes = uint.Parse(args[++argIndex]);
                                break;
                            // UsageAndExit terminates the process, so the break after an unknown
                            // option is never reached.
                            default:
                                Console.Error.WriteLine("Unknown argument: {0}", args[argIndex]);
                                UsageAndExit();
                                break;
                        }
                    }

                    // Counts what remains after the options: "client -chunksize 4096 my-pc 8888 5"
                    // leaves argIndex at 3 with 3 positional arguments, which passes.
                    if ((args.Count - argIndex) < 3)
                    {
                        Console.Error.WriteLine("** Wrong argument count - got: {0} instead of: 2-3",
                                                args.Count - argIndex);
                        UsageAndExit();
                    }
                    clientParams.serverName = args[argIndex];
                    clientParams.portNumber = int.Parse(args[argIndex + 1]);
                    // The client count comes from the third positional argument and is parsed as
                    // an unsigned 32-bit integer.
                    clientParams.clientCount = args.Count > 2 ? UInt32.Parse(args[argIndex + 2]) : 1;
                }
                
            }

            /// <summary>
            /// Sets opMode from the first argument compared case-insensitively, so "Server" or
            /// "CLIENT" also work; an empty list or any other word goes to usage.
            /// </summary>
            private void ParseOpMode(IList<string> args)
            {
                if (0 == args.Count) UsageAndExit();
                if (args[0].ToLower().Equals("server"))
                {
                    opMode = OpMode.ServerMode;
                }
                else if (args[0].ToLower().Equals("client"))
                {
                    opMode = OpMode.ClientMode;
                }
                else
                {
                    Console.Error.WriteLine("Error - Use only 'server' or 'client' modes");
                    UsageAndExit();
                }
            }

            /// <summary>
            /// Prints the syntax and examples for both modes to stdout, then exits with code 0 on
            /// every call, including the error paths.
            /// </summary>
            private static void UsageAndExit()
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("Server mode:");
                Console.WriteLine("TransportThroughput server <int:port>");
                Console.WriteLine();
                Console.WriteLine("Client mode:");
                Console.WriteLine("TransportThroughput client [Options] <string:server-name> <int:port> <int:number-of-clients>");
                Console.WriteLine("\nOptions:");
                Console.WriteLine("-KBperclient <number> - transfer the specified KB per client and stop [default: -1, e.g. endless]");
                Console.WriteLine("-timeoutsec <sec> - limit the test time to the specified number of sec [default: -1, e.g. endless]");
                Console.WriteLine("-chunksize <chunk in bytes> - chunk size to send [default: 65536]");
                Console.WriteLine("Server and client params should match.");
                Console.WriteLine("Server mode example:");
                Console.WriteLine("TransportThroughput server 8888");
                Console.WriteLine();
                Console.WriteLine("Client mode example:");
                Console.WriteLine("TransportThroughput client my-pc 8888 5");
                Console.WriteLine();
                Environment.Exit(0);
            }
        }
    }
}
