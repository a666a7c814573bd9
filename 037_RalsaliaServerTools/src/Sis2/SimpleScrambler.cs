/*
 * Prints the Scrambler output for the first argument. With no arguments it prints usage instead,
 * and any extra arguments are ignored.
 */
using System;
using System.Windows.Forms;

using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.Sis2
{
    [DevTool("SIS2", "Get scrambled string")]
    class SimpleScrambler
    {
        public static void Main(string[] args)
        {
            
            if (1 > args.Length)
            {
                PrintUsage();
                return;
            }
            Scrambler scrambler= new Scrambler();
            Console.WriteLine(scrambler.Scramble(args[0]));
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <StringToScramble>", typeof(SimpleScrambler).Name);
        }
    }
}
