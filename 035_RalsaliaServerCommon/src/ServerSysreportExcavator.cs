using System;
using System.IO;
using System.Net;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Collects the server's system report: runs the sysreport script that lies beside the server's
    /// program, writing its zip to a folder of the default volume, and hands the zip to the share or
    /// FTP site the administrator named.
    /// </summary>
    public class ServerSysreportExcavator
    {
        private const string SysreportsFolderName = "ServerSysreports";
        private const string SysreportScriptName = "sysreport_as_system.vbs";
        private static readonly TimeSpan SysreportTimeout = TimeSpan.FromHours(2);
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerSysreportExcavator));

        private readonly IVolumeMounter volumeMounter;
        private readonly Volume defaultVolume;
        private readonly IProcessRunner processRunner;
        private readonly SysreportCollectionInfo collectionInfo;

        public ServerSysreportExcavator(IVolumeMounter volumeMounter, Volume defaultVolume, IProcessRunner processRunner, ServerSysreportExcavatorParameters parameters)
        {
            this.volumeMounter = volumeMounter;
            this.defaultVolume = defaultVolume;
            this.processRunner = processRunner;
            collectionInfo = parameters.CollectionInfo;
        }

        /// <summary>
        /// The WinPE flag is handed to the script as the desktop's bare-metal collection does.
        /// </summary>
        public void Collect(bool winPe)
        {
            string name = "ServerSysreport" + DateTime.UtcNow.Ticks;
            string outputDir = Path.Combine(defaultVolume.Path, SysreportsFolderName);
            Directory.CreateDirectory(outputDir);
            string args = string.Format("\"{0}\" {1} \"{2}\" /name:{3} /quiet{4}",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SysreportScriptName), collectionInfo.SysreportType,
                outputDir, name, winPe ? " /winPeFlag" : string.Empty);
            logger.InfoFormat("Running server sysreport: {0}", args);
            int exitCode = processRunner.Run(Path.Combine(Environment.SystemDirectory, "cscript.exe"), args, SysreportTimeout);

            IFileSystem volume = volumeMounter.MountRawFileSystem(defaultVolume);
            var zip = FileProperties.DiskOnly(SysreportsFolderName + @"\" + name + ".zip");
            if (exitCode != 0 || !volume.Exists(zip))
            {
                throw new ApplicationException(string.Format("Server sysreport failed (exit code {0})", exitCode));
            }
            try
            {
                using (var source = new StreamWrapper(volume.OpenFileRead(zip)))
                {
                    Deliver(source, name + ".zip");
                }
            }
            finally
            {
                volume.DeleteFile(zip);
            }
        }

        private void Deliver(Stream source, string fileName)
        {
            logger.InfoFormat("Sending server sysreport {0} to {1} ({2})", fileName, collectionInfo.RemoteAddress, collectionInfo.Destination);
            if (collectionInfo.Destination == SysreportDestinationType.Ftp)
            {
                var request = (FtpWebRequest)WebRequest.Create(new Uri(new Uri(collectionInfo.RemoteAddress.TrimEnd('/') + "/"), fileName));
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(collectionInfo.UserName, collectionInfo.Password);
                using (Stream target = request.GetRequestStream())
                {
                    source.CopyTo(target);
                }
                request.GetResponse().Close();
                return;
            }
            using (Stream target = File.Create(Path.Combine(collectionInfo.RemoteAddress, fileName)))
            {
                source.CopyTo(target);
            }
        }
    }
}
