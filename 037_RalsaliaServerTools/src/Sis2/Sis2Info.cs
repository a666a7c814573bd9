/*
 * Looks up one file by signature in the Sis2 store and reports whether it was found, with its
 * length. The store is reached through a scrambled Mongo connection string built from the second
 * argument. When a third argument is given and the data was found, the data is also written to
 * that local path.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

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
    [DevTool("SIS2", "Check existence of SIS2 file")]
    class Sis2Info
    {
        public static void Main(string[] args)
        {
            
            // The signature and the server address are required; the destination path is optional.
            if (2 > args.Length)
            {
                PrintUsage();
                return;
            }
           
            Sis2FileSystem fileSystem =
                new Sis2FileSystem(
                    MongoDbUtils.GetScrambledMongoConnectionString(args[1]));

            // Only the signature is set. This same instance is later used as the key into
            // BatchRead's result.
            var requestedFile = new FileProperties{signature=new Signature( args[0])};
            var files = new List<FileProperties>{requestedFile};

            var result = fileSystem.BatchRead(files);
            // A null value for the key means the store has no data for the signature. Otherwise
            // its Length is reported as the size.
            Console.WriteLine(result[requestedFile] != null ? 
                string.Format("File with signature {0}, size {1} was FOUND in Mongo DB",requestedFile.signature,result[requestedFile].Length):
                string.Format("File with signature {0}, wans NOT FOUND in Mongo DB", requestedFile.signature)
                );

                if(args.Length>2 )
                {
                    if(result[requestedFile] != null )
                    {
                        NativeFileSystem nativeFS = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
                        try
                        {
                            // The output file is created at args[2] from a clone of the requested
                            // properties.
                            IFileStream fileStream = nativeFS.CreateFile(requestedFile.Clone(args[2],false));
                            FileStreamHelper.Write(fileStream, result[requestedFile]);
                            fileStream.Close();
                        }
                        catch (IOException ioe)
                    {
                        Console.WriteLine("Error creating file at {0}, exception: {1}", args[2], ioe);
                    }
                    }
                }

        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <Signature> <Sis2ServerAddress> <DstPath>", typeof(Sis2Info).Name);
            Console.WriteLine("  Signature: signature of the requested file");
            Console.WriteLine("  Sis2ServerAddress: address of the Sis2 server address");
            Console.WriteLine("  DstPath: save file data to destination");
        }
    }
}
