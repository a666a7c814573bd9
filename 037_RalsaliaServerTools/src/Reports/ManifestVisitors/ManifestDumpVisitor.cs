/*
 * Writes one CSV line per manifest node, in the sixteen columns named by WriteHeader, which the
 * caller writes once before visiting. For file entries, the shared MemorySis supplies the cvds
 * holding the same data signature and their unique count. Other entry types get empty size,
 * signature and cvd columns and a count of 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common.Manifest;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Server.Tools.Analysis;
using Ralsalia.Server.Tools.Reports.Sis;

namespace Ralsalia.Server.Tools.Reports.ManifestVisitors
{
    class ManifestDumpVisitor
    {
        readonly TextWriter writer;
        readonly MemorySis globalSis;

         public ManifestDumpVisitor(TextWriter tw, MemorySis sis)
        {
            writer = tw;
            globalSis = sis;
        }

        public static void WriteHeader(TextWriter writer)
        {
            WriteLine(writer, "Type", "Path", "Name", "Ext", "OP", "Size", "CreateTime", "ModifyTime", "ShortName", "Content", "Attr", "Signature", "Metadata", "InBI", "Cvds#", "CvdSamples");
        }

        private void WriteLine(params string[] args)
        {
            WriteLine(writer, args);
        }
        /// <summary>
        /// Each field has its commas replaced by ';' and is followed by ", ". So "a,b" becomes
        /// "a;b, ", and every line ends with a trailing separator.
        /// </summary>
        static private void WriteLine(TextWriter writer, params String[] args)
        {
            StringBuilder sb = new StringBuilder();
            for (Int32 i = 0; i < args.Length; i++)
                sb.Append(args[i].Replace(',',';')).Append(',').Append(' ');
            writer.WriteLine(sb);
        }
		
        /// <summary>
        /// The low part is cast to uint before adding, so a value such as 0xFFFFFFFF is not
        /// sign-extended to -1. FromFileTime gives local time, formatted with the current culture.
        /// </summary>
        private static string FiletimeToString(FILETIME ft)
        {
            // Take the two 32-bit integers that make up the 64-bit FILETIME structure 
            // and combine them into an Int64 (long)
            long longTime = (((long)ft.dwHighDateTime) << 32) + (uint)ft.dwLowDateTime;
            // Calculate DateTime object from the Int64 time.
            return DateTime.FromFileTime(longTime).ToString();
        }

        public void Visit(ManifestNode node)
        {
            try
            {
                // These stay empty for non-file nodes, and for deleted files the size and
                // signature also stay empty.
                String size = "";
                String fileSig = "";
                String cvdsStr = "";
                if (node.Type == EntryType.File)
                {
                    FileEntry fe = (node as FileEntry);
                    if (node.Operation != ManifestOperation.Delete)
                    {
                        size = fe.Size.ToString();
                        fileSig = (fe.DataSignature).ToString();
                    }

                    // Cvd ids are joined with ", ", which WriteLine then turns into "; ", so cvds
                    // 4 and 9 appear as "4; 9; ".
                    StringBuilder cvdsSb = new StringBuilder();
                    IEnumerable<Int64> cvdInstances = globalSis.GetCvdInstances((node as FileEntry).DataSignature);
                    if (cvdInstances != null)
                            cvdInstances.ForEach(cvdId =>
                                                     {
                                                         cvdsSb.Append(cvdId).Append(", ");
                                                     });
                    cvdsStr = cvdsSb.ToString();
                }
                String ext = ReportUtils.GetExtension(node.Name);
                WriteLine(node.Type.ToString(),
                          node.Path,
                          node.Name,
                          ext,
                          node.Operation.ToString(),
                          size,
                          FiletimeToString(node.CreateTime),
                          FiletimeToString(node.ModifyTime),
                          node.ShortName,
                          node.Content.ToString(),
                          node.Attributes.ToString().Replace(',', ';'),
                          fileSig,
                          node.MetaSignature.ToString(),
                          node.InBi.ToString(),
                          node.Type == EntryType.File ? globalSis.GetUniqueCvdCount((node as FileEntry).DataSignature).ToString() : "0",
                          cvdsStr
                    );

            }
            catch (Exception ex)
            {
                // A failure on one node is logged and visiting continues. Nothing is written for
                // that node, because the line reaches the writer only after every field has been
                // built.
                Console.WriteLine("* Exception caught while handling cvd#, continue.\nException: {0}\nNode: {1}", ex.Message, node.Path);
            }
        }
    }
}
