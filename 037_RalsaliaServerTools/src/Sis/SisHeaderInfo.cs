/*
 * Prints a readable report about one SIS file, based on its header bytes. The report covers the
 * parsed header fields and sizes taken from the stream. It also reports whether a ":HashCache"
 * stream is present. When the header flags mark the file as pointing to a diff file, it then reads
 * the diff-file header and block index. These are drawn as a bitmap of used and unused blocks. All
 * output goes through one TextWriter, so the same code can write to the console or to any other
 * writer.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening.DiffFile;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("SIS", "Print information about SIS file using its header")]
    public class SisHeaderInfo : SisBase
    {
        /// <summary>
        /// Number of blocks per printed row of the block map. This is a multiple of SectionLength,
        /// so each 80-character header row holds exactly eight labelled sections.
        /// </summary>
        public const int RowLength = 80;
        public const int SectionLength = 10;
        private readonly IReadOnlyFileSystem fs;
        private readonly TextWriter output;

        /// <summary>
        /// Command-line entry point. It reads the SIS path from the first argument and prints the
        /// report to the console through a NAS-backed file system.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: {0} <path>", typeof(SisHeaderInfo).Name);
                Console.WriteLine("  path: full path to the SIS entry or pointer");
                return;
            }
            var path = args[0];
            IReadOnlyFileSystem fs = new NasFileSystem(ToolsEntryPoint.ThreadPool);
            var sisHeaderInfo = new SisHeaderInfo(fs, Console.Out);
            sisHeaderInfo.PrintSisHeaderInfo(path);
        }

        public SisHeaderInfo(IReadOnlyFileSystem fs, TextWriter output)
        {
            this.fs = fs;
            this.output = output;
        }

        /// <summary>
        /// The stream stays open for the whole report, because the diff-file section reads further
        /// data from the same stream after the header. A null stream is turned into
        /// FileNotFoundException. A header that fails to parse prints an error line instead of the
        /// report.
        /// </summary>
        public void PrintSisHeaderInfo(string path)
        {
            using (var stream = fs.OpenFileRead(new FileProperties { path = path }))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException();
                }

                var buf = GetHeaderBytes(stream);

                SisHeader header;
                try
                {
                    header = SisHeader.FromByteArray(buf);
                }
                catch (ApplicationException)
                {
                    WriteLine("\rERROR: SIS file has invalid header - {0}", path);
                    return;
                }

                WriteLine("--- Header info ---");
                // ID, Size and Flags are read straight from the raw buffer at offsets 0, 4 and 6,
                // not from the parsed header. Flags is shown both as hex and as the HeaderFlags
                // enum.
                WriteLine("ID:          0x{0:X}", DataUtils.ReadWord(buf, 0));
                WriteLine("Ver:         {0}", header.Version);
                WriteLine("Size:        {0}", DataUtils.ReadWord(buf, 4));
                var flags = DataUtils.ReadWord(buf, 6);
                WriteLine("Flags:       0x{0:X} ({1})", flags, (SisHeader.HeaderFlags) flags);
                WriteLine("Pointer:     {0}", header.IsPointer ? "Yes" : "No");
                WriteLine("Data length: {0:N0}", header.DataLen);
                // A ref count of int.MaxValue is shown as "Gen2" rather than as a number.
                WriteLine("Ref cnt:     {0}", header.RefCount == int.MaxValue ? "Gen2" : header.RefCount.ToString());
                WriteLine("Count CTXs:  {0:N0}", header.CvdHints.CountDifferentContexts());
                WriteLine("Cvd hints:   {0}", header.CvdHints);
                WriteLine("Signature:   {0}", header.DataSig);

                WriteLine("");
                WriteLine("--- Other info ---");
                WriteLine("Total size:  {0:N0}", stream.Length);
                // Meta size is computed only when DataLen is non-negative; otherwise 0 is printed.
                WriteLine("Meta size:   {0}", header.DataLen >= 0 ? stream.Length - header.DataLen - 40 : 0);
                WriteLine("Cached chunks:   {0}", GetCachedChunksStatus(fs, path));

                // The bit test needs the whole PointTo_DiffFile mask to be set, not just any
                // overlapping bit.
                if ((flags & (ushort) SisHeader.HeaderFlags.PointTo_DiffFile) ==
                    (ushort) SisHeader.HeaderFlags.PointTo_DiffFile)
                {
                    PrintDiffFileHeaderInfo(stream);
                }
            }
        }

        /// <summary>
        /// Returns "No" when the ":HashCache" stream is absent. It returns "Yes" with sizes only
        /// when the stream's first byte is 0x01. Otherwise it returns "No (invalid)".
        /// </summary>
        private static string GetCachedChunksStatus(IReadOnlyFileSystem fs, string path)
        {
            if (!fs.Exists(new FileProperties {path = path + ":HashCache"}))
            {
                return "No";
            }
            using (IFileStream stream = fs.OpenFileRead(new FileProperties {path = path + ":HashCache"}))
            {
                var buf = new byte[1];
                var bytesRead = stream.Read(buf, 0, buf.Length);
                if (bytesRead == 1 && buf[0] == 0x01)
                {
                    // The chunk count is the stream length minus the one marker byte, divided by
                    // 29 with integer division. For example, length 59 gives (59-1)/29 = 2 chunks.
                    return string.Format("Yes ({0} bytes, {1} chunks)", stream.Length, (stream.Length - 1) / 29);
                }
                return "No (invalid)";
            }
        }

        /// <summary>
        /// Prints '1' for each block whose index entry has a non-zero Pos and '0' otherwise. A
        /// header line labels every tenth index.
        /// </summary>
        private void PrintDiffFileHeaderInfo(IFileStream stream)
        {
            WriteLine("");
            WriteLine("--- Diff file header info ---");
            var header = DiffFileHeader.ReadHeader(stream);
            WriteLine("File length: {0:N0}", header.FileLen);
            WriteLine("Block size:  {0:N0}", header.BlockSize);
            WriteLine("Block start offset: {0:N0}", header.FirstBlockOffset);
            var numBlocks = DiffFileStream.GetNumberOfBlocks(header.FileLen, header.BlockSize);
            WriteLine("Block count: {0:N0}", numBlocks);
            // The cast to long keeps the product from overflowing int when there are many large
            // blocks.
            WriteLine("Used blocks space: {0:N0}", (long) numBlocks*header.BlockSize);
            var blockIndex = DiffFileStream.LoadBlockIndex(stream, numBlocks);
            WriteLine("");
            WriteLine("Block map:");
            var hdr = new System.Text.StringBuilder();
            var line = new System.Text.StringBuilder();
            for (var i = 0; i < blockIndex.Count; i++)
            {
                var pos = blockIndex[i];
                AddSectionHeader(i, hdr);
                line.Append(pos.Pos == 0 ? '0' : '1');

                if ((i + 1)%RowLength == 0)
                {
                    FlushRow(ref hdr, ref line);
                }
            }
            // Flushes the final partial row. When the block count is an exact multiple of
            // RowLength, including zero, this prints two empty lines.
            FlushRow(ref hdr, ref line);
        }

        /// <summary>
        /// The builders are passed by ref so that the caller's locals are replaced with fresh
        /// instances, and the next row starts empty.
        /// </summary>
        private void FlushRow(ref System.Text.StringBuilder hdr, ref System.Text.StringBuilder line)
        {
            WriteLine(hdr.ToString());
            hdr = new System.Text.StringBuilder();
            WriteLine(line.ToString());
            line = new System.Text.StringBuilder();
        }

        /// <summary>
        /// At every multiple of SectionLength, it appends the index and pads it with dashes to
        /// SectionLength characters. For example, i=0 gives "0---------" and i=120 gives
        /// "120-------", which keeps the labels in line with the bitmap below them.
        /// </summary>
        private static void AddSectionHeader(int i, System.Text.StringBuilder hdr)
        {
            if (i%SectionLength == 0)
            {
                var indexLen = GetIndexLen(i);
                hdr.Append(i);
                for (var j = 0; j < SectionLength - indexLen; j++)
                {
                    hdr.Append('-');
                }
            }
        }

        /// <summary>
        /// Counts the decimal digits of a non-negative index, with 0 special-cased because Log10(0)
        /// is negative infinity. For example, i=120 gives (int)2.079+1 = 3.
        /// </summary>
        private static int GetIndexLen(int i)
        {
            if (i == 0)
            {
                return 1;
            }
            return (int)Math.Log10(i) + 1;
        }

        private void WriteLine(string format, params object[] args)
        {
            output.WriteLine(format, args);
        }
    }
}
