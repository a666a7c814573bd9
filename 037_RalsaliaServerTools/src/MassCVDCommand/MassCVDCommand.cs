/*
 * Console entry point for a mass command over CVDs. The argument handler turns the command line
 * into a parameter object, the logic class receives it through SetParams and does the work in Go.
 * A SyntaxException from either step prints its message followed by the usage text. Any other
 * exception prints the exception and its inner exception, with no usage.
 */
using System;

namespace Ralsalia.Server.Tools.MassCVDCommand
{
    [PublicTool]
    class MassCVDCommand
    {
        public static void Main(string[] args)
        {
            try
            {
                var massCVDCommandArgumentHandler = new MassCVDCommandArgumentHandler();
                var massCVDCommandLogic = new MassCVDCommandLogic();
                // Parsing and validation happen inside this call, so missing options fail before
                // the logic runs; validation may already create empty error and processed files.
                massCVDCommandLogic.SetParams(massCVDCommandArgumentHandler.CreateInputParamsForLogic(args));
                massCVDCommandLogic.Go();
            }
            catch (Common.SyntaxException e)
            {
                Console.Error.WriteLine();
                // Syntax errors go to standard error, while the usage text that follows goes to
                // standard output.
                Console.Error.WriteLine("Syntax error: " + e.Message);
                Console.Error.WriteLine();
                ShowUsage();
            }
            catch (Exception e)
            {
                // Non-syntax failures print no usage text, since the command line was accepted.
                Console.Error.WriteLine("Caught exception: {0}", e.ToString());
                Console.Error.WriteLine("Inner exception: {0}", e.InnerException);
            }
        }

        private static void ShowUsage()
        {
            // Option names are matched case-insensitively by the argument handler.
            Console.WriteLine("Usage: {0} [parameters]", typeof(MassCVDCommand).Name);
            Console.WriteLine("\t-serveraddress                                     -  The address of the Mirage Management Server");
            Console.WriteLine("\t-commandtype <DeleteCVD/ArchiveCVD/DeleteArchive>  -  The command to perform on the CVDs");
            Console.WriteLine("\t-concurrentcvd                                     -  The number of CVD operations to perform concurrently");
            Console.WriteLine("\t-inputfile                                         -  A full path to the file with a list of CVDs to process");
            Console.WriteLine("\t[-errorfile]                                       - [Optional] A full path to the file in which to place the CVDs which returned error ");
            Console.WriteLine("\t[-processedfile]                                   - [Optional] A full path to the file in which to place the CVDs already processed ");
            Console.WriteLine("\t[-commandinterval]                                 - [Optional] The time to wait between actions in seconds");
            Console.WriteLine("\t[-dryrun]                                          - [Optional] Simulate the results of the command without performing changes ");
        }
    }
}
