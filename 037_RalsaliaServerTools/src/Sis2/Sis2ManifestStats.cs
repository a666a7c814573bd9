/*
 * Reports, for one binary manifest read from a local path, how many entries have their metadata or
 * content present in Sis2. Existence is checked through a manifest-based caching layer over a
 * hoarding layer over the Sis2 file system. Content not found in Sis2 is counted as SIS content
 * without querying SIS. The counters count manifest entries. The two FileProperties sets hold only
 * signature and size, and how far their duplicates collapse depends on FileProperties equality.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.Sis2
{
    [DevTool("Sis2ManifestStats", "Check stats for manifest")]
    class Sis2ManifestStats
    {
        public static void Main(string[] args)
        {
            HashSet<Signature> metaExists = new HashSet<Signature>();
            HashSet<FileProperties> existOnSIS2 = new HashSet<FileProperties>();
            HashSet<FileProperties> existOnSIS = new HashSet<FileProperties>();
            long metaFilesExist = 0;
            long filesExistOnSIS2 = 0;
            long filesExistOnSIS = 0;
            // Only the manifest path and the server address are read.
            if(2 > args.Length)
            {
            Console.WriteLine("Usage: {0} <Manifest> <Sis2ServerAddress>",typeof(Sis2Info).Name);
            Console.WriteLine("  Manifest: manifest to work on");
            Console.WriteLine("  Sis2ServerAddress: address of the Sis2 server address");
            Console.WriteLine("  DstPath: save file data to destination");
            return;
            }

           IStreamingManifest manifest= ManifestUtils.GetBinaryStreamingManifest(
               new NativeFileSystem(ToolsEntryPoint.ThreadPool), 
               args[0]);
           // Each existence query goes through ManifestBasedCachingFileSystem, then
           // HoardingFileSystem, then Sis2FileSystem.
           ManifestBasedCachingFileSystem fileSystem =
               new ManifestBasedCachingFileSystem(new
                       HoardingFileSystem(
                           new
                               Sis2FileSystem(
                               MongoDbUtils.GetScrambledMongoConnectionString(args[1])), 
                               new DefaultCallbacksManagerCreator()), new AsyncThreading(), manifest);

            foreach (ManifestNode node in manifest)
            {
                // The metadata and content checks are independent, so one node can contribute to
                // both counts.
                if(node.IsContentMeta())
                {
                    // One query per node; a non-empty result list is taken to mean the item
                    // exists.
                    IList<FileProperties> list =
                        fileSystem.BatchExists(new List<FileProperties> {FileProperties.MetaData(node.MetaSignature)});
                    if(list.Count > 0)
                    {
                        metaExists.UnionWith(list.Select(x => x.signature));
                        metaFilesExist++;
                    }
                }
                if(node.IsContentData())
                {
                    FileEntry file = (FileEntry)node;
                    IList<FileProperties> list =
                        fileSystem.BatchExists(
                            new List<FileProperties> {file.ToFileProperties(null)});

                    if(list.Count > 0)
                    {
                        existOnSIS2.UnionWith(new List<FileProperties>()
                        {
                            new FileProperties()
                            {
                                signature = file.DataSignature,
                                size = file.Size
                            }
                        });
                        filesExistOnSIS2++;
                    }
                    else
                    {
                        // Any content Sis2 does not report is attributed to SIS by elimination.
                        existOnSIS.UnionWith(new List<FileProperties>()
                        {
                            new FileProperties()
                            {
                                signature = file.DataSignature,
                                size = file.Size
                            }
                        });
                        filesExistOnSIS++;

                    }
                }
            }



            // Metadata is added only when found, so a node with existing metadata and content
            // counts twice. For example, 3 metadata hits plus 5 Sis2 files plus 2 others prints
            // 10.
            Console.WriteLine(string.Format("Total files in manifest {0}", metaFilesExist + filesExistOnSIS + filesExistOnSIS2));
            Console.WriteLine(string.Format("Total files in SIS2: {0}",filesExistOnSIS2));
            Console.WriteLine(string.Format("Total deduped size of SIS2 files: {0}",existOnSIS2.Select(x=>x.size).Sum())); 

            

            Console.WriteLine(string.Format("Total files in SIS: {0}",filesExistOnSIS));
            Console.WriteLine(string.Format("Total deduped size of SIS files: {0}",existOnSIS.Select(x=>x.size).Sum()));
            Console.WriteLine(string.Format("Total meta files: {0}", metaFilesExist));
        }
    }
}
