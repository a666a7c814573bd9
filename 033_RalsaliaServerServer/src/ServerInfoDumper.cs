/*
 * Writes a diagnostic text dump of server state to a file when asked to through a parameter
 * string. The static DumpInfo builds a short-lived instance that parses the parameters into a
 * mode. A timestamp-named file is created under the configured dump directory only when there is
 * something to dump. The connected client list is then written from inside the tracker's read-only
 * callback.
 */
using System;
using System.IO;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Net.Client;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server
{
    public class ServerInfoDumper
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerInfoDumper));

        /// <summary>
        /// Only ClientList produces output; Nothing ends the dump before any file is created.
        /// </summary>
        private enum DumpMode
	    {
	        Nothing = 0,
	        ClientList = 1,
	    }

        private DumpMode mode;
        private readonly IConnectedClientsTracker connectedClientsTracker;
        private readonly IFileSystem globalFileSystem;
        
        public static void DumpInfo(IFileSystem globalFileSystem, string parameters, IConnectedClientsTracker connectedClientsTracker)
        {
            ServerInfoDumper serverInfoDumper = new ServerInfoDumper(connectedClientsTracker, globalFileSystem);
            serverInfoDumper.DumpInfo(parameters);
        }        

        private ServerInfoDumper(IConnectedClientsTracker connectedClientsTracker, IFileSystem globalFileSystem)
        {
            this.connectedClientsTracker = connectedClientsTracker;
            this.globalFileSystem = globalFileSystem;
        }

        private void DumpInfo(string parameters)
        {
            ParseParameters(parameters);

            if (mode == DumpMode.Nothing)
            {
                logger.Info("Nothing to dump for given parameters.");
                return;
            }

            using (IFileStream fileStream = CreateDumpStream(globalFileSystem))
            {
                // Text is ASCII-encoded through StreamWrapper. The writer itself is never
                // disposed, so the Flush below is what pushes its buffered text into the file
                // before the using block closes the stream.
                StreamWriter writer = new StreamWriter(new StreamWrapper(fileStream), Encoding.ASCII);

                writer.WriteLine("Server info dump:");
                DumpClientList(writer);

                writer.Flush();
            }
        }

        private void ParseParameters(string parameters)
        {
            // Any occurrence of the letter c turns on the client list, for example "c" or "abc". A
            // null parameters string makes Contains throw.
            if (parameters.Contains("c"))
            {
                mode = DumpMode.ClientList;
            }
            else
            {
                mode = DumpMode.Nothing;
            }
        }

        private static IFileStream CreateDumpStream(IFileCreator globalFileSystem)
        {
            // The dump directory defaults to the relative path serverDumps.
            string serverInfoDumpDir = ConfigEnvironment.GetConfigString("serverInfoDumpDir", "serverDumps");

            DateTime now = DateTime.Now;

            // Uses local time, to the second, with fields separated by spaces, so two dumps within
            // the same second get the same file name.
            string dumpName = now.ToString("yyyy MM dd HH mm ss") + ".txt";

            string dumpFileName = StringUtils.ConcatPath(serverInfoDumpDir, dumpName);

            FileProperties fileProperties = new FileProperties { path = dumpFileName, type = FileType.PlainData };

            return globalFileSystem.CreateFile(fileProperties, FileStreamFlags.None);
        }

        private void DumpClientList(TextWriter writer)
        {
            logger.Info("Dumping client list");

            // The client collection is only reachable through the tracker's read-only callback, so
            // all the writing happens inside it.
            this.connectedClientsTracker.DoReadOnlyOperationOnConnectedClients(connectedClients => DumpClientList(writer, connectedClients));
        }

        private static object DumpClientList(
            TextWriter writer,
            System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<Ralsalia.Common.SerializedObjects.ContainerId, Ralsalia.Server.Common.Server.IServerConnector>> connectedClients)
        {
            // Writes the count first, then one line per client with the container id's string
            // form. The null return only satisfies the callback's object result.
            writer.WriteLine("There are {0} connected clients.", connectedClients.Count);

            foreach (var con in connectedClients)
            {
                writer.WriteLine("{0}", con.Key);
            }

            return null;
        }
    }
}
