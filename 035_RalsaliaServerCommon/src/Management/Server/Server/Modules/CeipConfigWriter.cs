using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Ralsalia.Common.Logger;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Writes the configuration of the CEIP service (MirageCEIPService) in its conf folder: whether
    /// it uploads when it starts (JoinCEIP.conf, which the service reads: YES or NO) and the
    /// customer's vertical and region (CEIP.conf, one "name=value" line each). The service's folder
    /// is the one its registered program lies in.
    /// </summary>
    public class CeipConfigWriter : ICeipConfigWriter
    {
        private const string ServiceName = "MirageCEIPService";
        private const string JoinFileName = "JoinCEIP.conf";
        private const string ConfigureFileName = "CEIP.conf";
        private const string VerticalKey = "vertical";
        private const string RegionKey = "region";
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CeipConfigWriter));

        private readonly Func<string> serviceFolder;

        public CeipConfigWriter()
            : this(RegisteredServiceFolder)
        {
        }

        public CeipConfigWriter(Func<string> serviceFolder)
        {
            this.serviceFolder = serviceFolder;
        }

        /// <summary>
        /// The folder of the program the service manager starts, from the service's ImagePath.
        /// </summary>
        private static string RegisteredServiceFolder()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
            {
                string imagePath = key == null ? null : key.GetValue("ImagePath") as string;
                if (string.IsNullOrEmpty(imagePath))
                {
                    throw new InvalidOperationException(ServiceName + " is not installed");
                }
                imagePath = Environment.ExpandEnvironmentVariables(imagePath.Trim());
                string program = imagePath.StartsWith("\"") ? imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1) : imagePath.Split(' ')[0];
                return Path.GetDirectoryName(program);
            }
        }

        private string ConfFile(string name)
        {
            return Path.Combine(Path.Combine(serviceFolder(), "conf"), name);
        }

        public bool WriteStartupConfigure(bool startup)
        {
            return Write(JoinFileName, startup ? "YES" : "NO");
        }

        public bool WriteConfigure(string vertical, string region)
        {
            return Write(ConfigureFileName, VerticalKey + "=" + vertical + Environment.NewLine + RegionKey + "=" + region);
        }

        /// <summary>
        /// Unset values (no file, or no line for them) come back as null.
        /// </summary>
        public void ReadConfigure(out string vertical, out string region)
        {
            vertical = null;
            region = null;
            string file = ConfFile(ConfigureFileName);
            if (!File.Exists(file))
            {
                return;
            }
            IDictionary<string, string> values = File.ReadAllLines(file).Where(l => l.Contains("="))
                                                     .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            values.TryGetValue(VerticalKey, out vertical);
            values.TryGetValue(RegionKey, out region);
        }

        private bool Write(string name, string content)
        {
            try
            {
                string file = ConfFile(name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, content);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to write the CEIP configuration " + name, ex);
                return false;
            }
        }
    }
}
