/*
 * Builds a deduplicated signature list: it reads every file that matches a pattern in one
 * directory, takes the last 32 characters of each line as a signature, and writes the distinct
 * set, plus the signature of an empty string, to an output file with one signature per line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.ManifestConversion
{
    public class CreateUniqueDataSignatureSet
    {
        private const int BufferSize = 4 * 1024 * 1024;

        public static void Main(string[] args)
        {
            // At least three arguments are needed, and the output file is always the last one, so
            // with four arguments the third is ignored.
            if (args.Length < 3)
            {
                PrintUsage();
                return;
            }
            HashSet<Signature> result = new HashSet<Signature>();
            // The empty-string signature is always included, even when no input line yields it.
            result.Add(new SignatureCalc().CalculateSignature(""));

            string inputDir = args[0];
            string filePattern = args[1];
            string outputFile = args[args.Length-1];

            // Only files directly in inputDir are read, with no subdirectory search; UTF-8 is
            // assumed unless a byte order mark says otherwise.
            foreach (string file in Directory.GetFiles(inputDir, filePattern))
            {
                using (StreamReader reader = new StreamReader(file, Encoding.UTF8, true, BufferSize))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Each line must be at least 32 characters long; a shorter line makes
                        // Substring throw and ends the run.
                        string signature = line.Substring(line.Length - 32, 32);
                        Signature sign = new Signature(signature);
                        result.Add(sign);
                    }
                }
            }

            // The output file is overwritten and written as ASCII; HashSet order is unspecified,
            // so the lines come out in no fixed order.
            using (StreamWriter writer = new StreamWriter(outputFile, false, Encoding.ASCII, BufferSize))
            {
                foreach (Signature signature in result)
                {
                    writer.WriteLine(signature);
                }
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <InputDirectory> <FilesPattern> <OutputResult>",
                typeof(CreateUniqueDataSignatureSet).Name);
        }
    }
}
