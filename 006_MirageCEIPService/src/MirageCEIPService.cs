/*
 * Runs as a Windows service that, on start, launches a bundled Java program only if the customer
 * has opted in through a configuration file beside the executable. OnStart derives the log and
 * config paths from the executable's folder, checks the opt-in, then hands off to RunService.
 * RunService stores the started process in proc, which OnStop later kills. Every step writes a
 * timestamped line to a log file through Logger.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

using System.Threading;

namespace MirageCEIPService
{
    public class MirageCEIPService : ServiceBase
    {
        /// <summary>
        /// Child Java process. It stays null when the opt-in check stops OnStart early, so OnStop
        /// then has nothing to kill.
        /// </summary>
        private Process proc;
        private string serviceProcPath;
        private string serviceLogPath;
        private string serviceLogFile;
        private IContainer components;
        
        /// <summary>
        /// Run Java program
        /// </summary>
        /// <param name="strPath">jar path</param>
        /// <param name="javapath">Java binary path</param>
        private void RunService(string strPath, string javapath)
        {
            // The jar name is relative, so it resolves against WorkingDirectory set below.
            ProcessStartInfo info = new ProcessStartInfo(javapath, "-jar MirageCEIP.jar");
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.WorkingDirectory = strPath;
            // Blocks the calling thread for ten seconds, so OnStart returns only after this delay
            // and the process launch.
            Thread.Sleep(10000);
            // Process.Start returns null when no new process was started; that case is logged and
            // turned into an exception.
            if ((proc = System.Diagnostics.Process.Start(info)) == null)
            {
                Logger("Start Java process failed");
                throw new System.InvalidOperationException("??");
            }
            else
            {
                Logger("Java process started");
            }
        }
        
        public MirageCEIPService()
        {
            InitializeComponent();
        }
        
        protected override void OnStart(string[] args)
        {
            // Cleared on each start so a value from an earlier run does not make OnStop kill a
            // process that this start never launched.
            proc = null;
            string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            serviceProcPath = Path.GetDirectoryName(exePath);
            // Logger depends on these two paths, so they are set before its first call below.
            serviceLogPath = serviceProcPath + "\\logs";
            serviceLogFile = serviceLogPath + "\\MirageCEIPService.log";
            string joinStatusFilePath = serviceProcPath + "\\conf\\JoinCEIP.conf"; 
            if (!File.Exists(joinStatusFilePath))
            {
                Logger("Cannot find whether customer join CEIP");
                return;
            }
            try
            {
                FileStream fs = new FileStream(joinStatusFilePath, FileMode.Open);  
                StreamReader sr = new StreamReader(fs);
                
                // Only the first line is read and upper-cased, so "yes", "True" or "YES" all pass,
                // but " yes" with a space fails. An empty file makes ReadLine return null, and
                // ToUpper then throws into the catch below.
                String line = sr.ReadLine();
                line = line.ToUpper();
                
                if(!line.Equals("YES") && !line.Equals("TRUE"))
                {
                    Logger("CEIP service will not be started because customer do not want to participate");
                    return;
                }
                sr.Close();
            }
            catch (Exception)
            {
                Logger("Cannot read JoinCEIP.conf");
                return;
            }
            string javaHome;
            // Uses the JRE under the service folder rather than any system Java.
            javaHome = serviceProcPath + "\\jre";
            string javapath = javaHome + "\\bin\\java.exe";
            Logger("Service OnStart");
            Logger("Starting JRE");
            Logger(javapath);
            RunService(serviceProcPath, javapath);
        }
        
        protected override void OnStop()
        {
            Logger("Service OnStop");
            // Skips the kill when no process was started or it has already ended; the kill does
            // not wait for exit.
            if (proc != null && !proc.HasExited)
            {
                proc.Kill();
            }
        }

        /// <summary>
        /// Creates the log folder on demand and drops the message if it still cannot be found. Each
        /// call opens, appends one line and closes the file.
        /// </summary>
        private void Logger(string content)
        {
            if(!Directory.Exists(serviceLogPath)){
                Directory.CreateDirectory(serviceLogPath);
                if(!Directory.Exists(serviceLogPath)){
                    return;
                }
            }
            using (StreamWriter logWriter = File.AppendText(serviceLogFile))
            {
                logWriter.Write(DateTime.Now.ToString());
                logWriter.Write(" - [INFO] ");
                logWriter.Write(content);
                logWriter.Write("\r\n");
            }
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Mirage CEIP Service";
        }
    }
}
