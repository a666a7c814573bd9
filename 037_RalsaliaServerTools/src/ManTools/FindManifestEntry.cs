/*
 * Reads a manifest file and prints every entry that exactly matches a search string, numbering the
 * results from 1. Each entry is tested in order against its full name, its short name, the text of
 * its meta signature, and, for file entries, the text of its data signature. The first test that
 * matches prints the entry, so each entry appears at most once.
 */
using System;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ManTools
{
    public class FindManifestEntry
    {
        public static void Main(string[] args)
        {
            // Exactly two arguments are accepted; any other count prints usage and exits.
            if (2 != args.Length)
            {
                Console.WriteLine("Usage: {0} <manifest file name> <string to find>", typeof(FindManifestEntry).Name);
                return;
            }

            string manFile = args[0];
            string search = args[1];

            var man = ManifestUtils.ReadManifest(new NativeFileSystem(ToolsEntryPoint.ThreadPool), manFile);

            var manEnum = man.GetEnumerator();
            // Passed by ref so WriteEntry's numbering carries across matches.
            uint count = 0;
            while (manEnum.MoveNext())
            {
                var entry = manEnum.Current;
                if (entry.Name.Equals(search))
                {
                    WriteEntry(entry, ref count);
                }
                else if (entry.ShortName.Equals(search))
                {
                    WriteEntry(entry, ref count);
                }
                else
                {
                    Signature sig = entry.MetaSignature;
                    // All comparisons are exact, case-sensitive string equality against each
                    // value's ToString text.
                    if (sig.ToString().Equals(search))
                    {
                        WriteEntry(entry, ref count);
                    }
                    else if (EntryType.File == entry.Type)
                    {
                        // The cast relies on the Type check above; only file entries carry a data
                        // signature.
                        FileEntry fileEntry = (FileEntry) entry;
                        if (fileEntry.DataSignature.ToString().Equals(search))
                        {
                            WriteEntry(entry, ref count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Increments before printing, so the first match is "Result 1"; then prints the entry's
        /// text and a blank line.
        /// </summary>
        private static void WriteEntry(ManifestNode entry, ref uint count)
        {
            ++count;

            Console.WriteLine(string.Format("Result {0}: ", count));
            Console.WriteLine(entry);
            Console.WriteLine();
        }
    }
}
