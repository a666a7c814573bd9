/*
 * Prints the metadata of one path on the local file system and whether a ':MirageMeta' alternate
 * stream exists beside it. The metadata is read before that check and is printed either way. When
 * the stream is present the output adds security and reparse buffer lengths; otherwise the same
 * four fields are labelled as fallback.
 */
using System;

using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("SIS", "Print information about SIS directory")]
    class SisDirectoryInfo : SisBase
    {
        public const int RowLength = 80;
        public const int SectionLength = 10;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: {0} <path>", typeof(SisDirectoryInfo).Name);
                Console.WriteLine("  path: full path to the SIS entry or pointer");
                return;
            }

            string path = args[0];
            IReadOnlyFileSystem fs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            MetaData meta_data = fs.GetMetadata(new FileProperties { path = path });
			bool meta_exists = fs.Exists( new FileProperties{ path = path + ":MirageMeta" } ); 
            WriteLine("Meta exists:   {0}", meta_exists );
            WriteLine(); 

            WriteLine("--- Meta info ---");
			if (meta_exists) {
				WriteLine("Signature:     {0}", meta_data.CalculateSignature());
				WriteLine("Size:          {0}", meta_data.Size);
				WriteLine("Attributes:    {0}", meta_data.Attributes);
				WriteLine("Volume:        {0}", meta_data.IsVolume);
				// A missing buffer prints as length 0 rather than failing.
				WriteLine("Security size: {0}", meta_data.SecurityBuffer != null ? meta_data.SecurityBuffer.Length : 0);
				WriteLine("Reparse size:  {0}", meta_data.ReparseBuffer != null ? meta_data.ReparseBuffer.Length : 0);						
			} else {
				WriteLine("Signature (fallback):     {0}", meta_data.CalculateSignature());
				WriteLine("Size (fallback):          {0}", meta_data.Size);
				WriteLine("Attributes (fallback):    {0}", meta_data.Attributes);
				WriteLine("Volume (fallback):        {0}", meta_data.IsVolume);
			}
        }

        /// <summary>
        /// Called with no arguments it prints an empty line, since the format defaults to an empty
        /// string.
        /// </summary>
        private static void WriteLine(string format = "", params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
