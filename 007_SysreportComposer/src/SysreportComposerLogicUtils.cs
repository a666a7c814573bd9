using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using SysreportComposer.Properties;

namespace SysreportComposer
{
    /// <summary>
    /// What the test and collection logics share: the server's command line tools, running them as
    /// the Mirage service account, and the names of the scheduled task and the backup mode
    /// variable.
    /// </summary>
    public static class SysreportComposerLogicUtils
    {
        public const string scheduledTaskName = "Mirage Automatic Sysreport";
        /// <summary>
        /// Read by the server tools' BackupDatabase to choose how the database is backed up.
        /// </summary>
        public const string dbBackupEnvironmentVariable = "MirageBackupDatabaseMode";
        /// <summary>
        /// The CLI's collectServerSysreport takes the server to collect from; this tool runs on the
        /// management server and collects its own.
        /// </summary>
        public const int ManagementServerId = 0;

        public static string CliPath
        {
            get { return Path.Combine(MirageManagementServerFolder(), Settings.Default.CliFile); }
        }

        public static string ToolsPath
        {
            get { return Path.Combine(MirageManagementServerFolder(), Settings.Default.ToolsFile); }
        }

        public static string MirageManagementServerFolder()
        {
            return Settings.Default.MiragePath;
        }

        public static BackgroundWorker GetBackgroundWorker(object rawObject)
        {
            return (BackgroundWorker)rawObject;
        }

        /// <summary>
        /// The collection runs through the CLI.
        /// </summary>
        public static string CreateSysreportCommand()
        {
            return CliPath;
        }

        /// <summary>
        /// The customer's folder under the sysreport folder of the FTP site: "ftpsite.example",
        /// "autoMirageSysreport" and "Acme" give "ftp://ftpsite.example/autoMirageSysreport/Acme".
        /// </summary>
        public static string CreateFtpPathWithCustomerName(string ftpPath, string ftpFolder, string customerName)
        {
            string site = ftpPath.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? ftpPath : "ftp://" + ftpPath;
            return site.TrimEnd('/') + "/" + ftpFolder.Trim('/') + "/" + customerName;
        }

        /// <summary>
        /// Where the database test writes its backup.
        /// </summary>
        public static string DbTestOutputFile()
        {
            return Path.Combine(Path.GetTempPath(), "SysreportComposerDbTest.bak");
        }

        /// <summary>
        /// Sets the backup mode for the tools this process starts and, where allowed, for the
        /// machine, so the scheduled collection uses it too.
        /// </summary>
        public static void SetEnvironmentVariable(string value)
        {
            Environment.SetEnvironmentVariable(dbBackupEnvironmentVariable, value);
            try
            {
                Environment.SetEnvironmentVariable(dbBackupEnvironmentVariable, value, EnvironmentVariableTarget.Machine);
            }
            catch (SecurityException)
            {
            }
        }

        /// <summary>
        /// A process (not yet started) running file as userName ("DOMAIN\user" or "user"), with its
        /// output redirected; with an outputHandler, each line of output and error goes to it.
        /// </summary>
        public static Process CreateProcessRunner(string file, string arguments, string userName, string password,
                                                  DataReceivedEventHandler outputHandler)
        {
            var startInfo = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = MirageManagementServerFolder()
            };
            if (!string.IsNullOrEmpty(userName))
            {
                int slash = userName.IndexOf('\\');
                startInfo.Domain = slash < 0 ? null : userName.Substring(0, slash);
                startInfo.UserName = userName.Substring(slash + 1);
                startInfo.Password = new SecureString();
                foreach (char c in password ?? "")
                {
                    startInfo.Password.AppendChar(c);
                }
                startInfo.LoadUserProfile = true;
            }
            var process = new Process { StartInfo = startInfo };
            if (outputHandler != null)
            {
                process.OutputDataReceived += outputHandler;
                process.ErrorDataReceived += outputHandler;
            }
            return process;
        }
    }
}
