/*
 * Writes one comma-separated line per manifest node to a supplied TextWriter. WriteHeader emits
 * the column names once, and Visit fills the matching columns from a node, turning its FILETIME
 * stamps into text through ft2string. Both WriteLine overloads replace commas inside each field
 * with semicolons, so the column count stays fixed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.Reports
{
    public class CsvVisitor
    {
        private readonly TextWriter writer;
        private readonly SyncSet<Signature> gen2Signatures;

        public CsvVisitor(TextWriter tw, SyncSet<Signature> signatures)
        {
            writer = tw;
            gen2Signatures = signatures;
        }

        public static void WriteHeader(TextWriter writer)
        {
            // The column order here must match the argument order of the WriteLine call in Visit.
            WriteLine(writer, "Type", "Path", "Name", "Ext", "OP", "Size", "CreateTime", "ModifyTime", "ShortName", "Content",
                "Attr", "Signature", "Metadata", "InBI");
        }

        private void WriteLine(params string[] args)
        {
            var sb = new System.Text.StringBuilder();
            // Every field, the last one included, is followed by ", ", so ("a,b", "c") becomes
            // "a;b, c, ".
            for (var i = 0; i < args.Length; ++i)
                sb.Append(args[i].Replace(',', ';')).Append(',').Append(' ');
            writer.WriteLine(sb);
        }

        private static void WriteLine(TextWriter writer, params string[] args)
        {
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < args.Length; ++i)
                sb.Append(args[i].Replace(',', ';')).Append(',').Append(' ');
            writer.WriteLine(sb);
        }

        /// <summary>
        /// Joins the two 32-bit halves of a FILETIME into one 64-bit tick count and formats it as
        /// local time in the current culture.
        /// </summary>
        public static string ft2string(FILETIME ft)
        {
            long highFt = ft.dwHighDateTime;
            highFt <<= 32;
            // The low half is cast to uint so a value with its top bit set is not sign-extended:
            // high 1 and low -1 give 0x1FFFFFFFF.
            var winFt = highFt + (uint)ft.dwLowDateTime;  
            var dateTime = DateTime.FromFileTime(winFt); 
            return dateTime.ToString();
        }

        // Visit a ManifestNode by writing to the csv a line that represent the node
        public void Visit(ManifestNode node)
        {
            // Any failure for a node is printed and only that node's line is skipped, so the rest
            // of the manifest is still written.
            try
            {
                var size = "";
                var signature = "";

                // Only File nodes fill Size and Signature; other node types leave those columns
                // empty. The cast below relies on File nodes being FileEntry objects.
                if (node.Type == EntryType.File)
                {
                    var fileEntry = (FileEntry)node;
                    size = String.Format("{0}", fileEntry.Size);
                    var sig = fileEntry.DataSignature;
                    signature = sig.ToString();
                }
                var extension = "";
                // The text after the last dot is used: "a.tar.gz" gives "gz", "file." gives "",
                // and "README" gives "".
                if (node.Name.LastIndexOf('.') != -1)
                    extension = node.Name.Substring(node.Name.LastIndexOf('.') + 1);

                WriteLine(node.Type.ToString(), node.Path, node.Name, extension, node.Operation.ToString(), size,
                    ft2string(node.CreateTime), ft2string(node.ModifyTime), node.ShortName,
                    node.Content.ToString(), node.Attributes.ToString().Replace(',', ';'),
                    signature, node.MetaSignature.ToString(), node.InBi.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine(
                    "* Exception caught while handling cvd#, continue.\nException: {0}\nNode: {1}",
                    e.Message, node.Path);
            } 
        }
    }
}
