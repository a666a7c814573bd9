/*
 * Removes the bytes that follow the SIS data in one SIS pointer file. Main opens the file for
 * exclusive read and write, reads and parses its header, and computes the length to keep from the
 * header's DataLen. After the user confirms, the stream is cut to that length; a bad header, a
 * file shorter than that length or a refusal leaves it unchanged.
 */
using System;
using System.IO;
using System.Threading;

using Ralsalia.Agent;
using Ralsalia.Net;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem;

using Out = System.Console;


namespace Ralsalia.Server.Tools.Sis
{
    /// <summary>
    /// A tool to remove the meta-data from the SIS pointer file on the storage.
    /// </summary>
    [DevTool("SIS", "Clear meta-data from SIS file")]
    internal class SisMetaStrip : SisBase
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Out.WriteLine("Usage: {0} <path>", typeof(SisMetaStrip).Name);
                Out.WriteLine("  path: full path to the SIS pointer");
                return;
            }

            string filepath = args[0];

            IFileSystem fileSystem = new NasFileSystem(ToolsEntryPoint.ThreadPool);

            // Opened for writing too, as the strip truncates the file; no other handle may write
            // meanwhile.
            using (IFileStream fileStream = fileSystem.OpenFile(new FileProperties { path = filepath }, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // The header bytes are read from the stream that is later truncated, so the same
                // exclusive handle covers both the check and the change.
                byte[] buff = SisBase.GetHeaderBytes(fileStream);

                SisHeader header;
                try
                {
                    header = SisHeader.FromByteArray(buff);
                }
                catch (ApplicationException)
                {
                    Out.WriteLine("\rERROR: SIS file has invalid header - {0}", filepath);
                    return;
                }

                // The length to keep is DataLen plus 40 bytes; for example DataLen 1000 keeps 1040
                // bytes, so a 1500-byte file loses its last 460.
                long expected = header.DataLen + 40L;
                // A file shorter than the kept length cannot be cut to it, so the tool stops
                // instead of changing it.
                if (fileStream.Length < expected)
                {
                    Out.WriteLine("The stream's length is shorter than expected. File is corrupted in a way this tool can't fix.");
                    return;
                }

                Out.WriteLine("WARNING: You are about to strip the meta data from an SIS file.");
                Out.WriteLine("This is a non reversable operation, and may cause a lot of damage.");
                Out.WriteLine("Are you sure you would like to do this? (Y/N)");

                // Any key other than 'y' or 'Y' cancels; the key is read without waiting for
                // Enter.
                char c = Console.ReadKey().KeyChar;
                if (c != 'y' && c != 'Y')
                {
                    Out.WriteLine("Cancelled");
                    return;
                }

                try
                {
                    // Truncation is the only write the tool makes, so a failure here leaves the
                    // file as it was before SetLength was called.
                    fileStream.SetLength(expected);
                }
                catch(Exception e)
                {
                    Out.WriteLine("Failed trunking file. {0}", e);
                    return;
                }

                Out.WriteLine("File meta stripped successfully.");
            }
        }
    }
}
