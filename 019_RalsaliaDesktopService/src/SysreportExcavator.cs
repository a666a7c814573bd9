/*
 * Produces a sysreport archive by running a script through cscript.exe and returns the archive's
 * path. Paths come from the marquee's sysreport token, so a second call with the same token reuses
 * the existing archive instead of running the script again. A run clears and recreates the output
 * folder, waits for the script up to the sysreport timeout, then turns a timeout, a missing
 * archive or a nonzero exit code into a DesktopServiceException. The bare-metal variant adds the
 * system volume and a WinPE flag.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public class SysreportExcavator
    {
        private const string OutputFlagPrefix = "/name:";

        private const string SysreportFileTemplate = "Sysreport{0}";
        private const string FixedSysreportSuffix = ".zip";

        private const string quietFlag = "/quiet";

        private const string elevateFlag = "/elevate";

        private const string winpeFlag = "/winPeFlag";

        private const string SystemDrivePrefix = "/systemDrive:";

        private const string CscriptName = "cscript.exe";

        private const string SysreportScriptName = "sysreport_as_system.vbs";

        private const string SysreportsFolderName = "MirageSysreports";


        private readonly ILogger logger = LogFactory.GetLogger(typeof(SysreportExcavator));

        private readonly IPathLore pathLore = T.Self.GetPathLore();

        /// <summary>
        /// Field initializers run before the constructor body, so token and pathLore are set by the
        /// time BuildPaths uses them.
        /// </summary>
        private readonly long token = T.Self.GetMarquee().SysreportToken;

        private string cscriptPath;

        private string sysreportPath;

        private string outputPrefix;

        private string sysreportDir;

        private string outputPath;

        private SysreportExcavator()
        {
            BuildPaths();
        }

        public static string CollectSysreport()
        {
            return new SysreportExcavator().Collect();
        }

        public static string CollectBareMetalSysreport()
        {
            return new SysreportExcavator().CollectForBareMetal();
        }

        private void BuildPaths()
        {
            cscriptPath = PathUtils.FullPath(pathLore.GetPath(SpecialPath.WindowsDir), CscriptName);
            sysreportPath = PathUtils.FullPath(pathLore.GetPath(SpecialPath.ProgramDir), SysreportScriptName);
            // With token 42 the prefix is Sysreport42 and the archive is Sysreport42.zip inside
            // the MirageSysreports folder under the temp directory. The script gets only the
            // prefix in its name flag while verification looks for prefix plus .zip, so the two
            // must stay in step.
            outputPrefix = string.Format(SysreportFileTemplate, token);
            sysreportDir = PathUtils.FullPath(pathLore.GetPath(SpecialPath.TempDir), SysreportsFolderName);   
            outputPath = PathUtils.FullPath(sysreportDir, outputPrefix + FixedSysreportSuffix);
        }

        private string Collect()
        {
            // An archive already present for this token is returned as is, without rerunning the
            // script.
            if (!SysreportExists())
            {
                RunSysreport();
            }

            return outputPath;
        }

        private string CollectForBareMetal()
        {
            if (!SysreportExists())
            {
                RunBareMetalSysreport();
            }

            return outputPath;
        }

        private bool SysreportExists()
        {
            return T.Self.GetWin32FileSystem().FileExists(outputPath);
        }

        private void RunSysreport()
        {
            // A failed delete is only logged, so a leftover folder does not stop the run; the
            // folder is then created for the script's output.
            SafeDeleteSysreportDir();
            T.Self.GetWin32FileSystem().CreateDirectory(sysreportDir);

            ExecuteSysreportScript(GetRegularSysreportArgs());
        }

        private void RunBareMetalSysreport()
        {
            SafeDeleteSysreportDir();
            T.Self.GetWin32FileSystem().CreateDirectory(sysreportDir);

            ExecuteSysreportScript(GetBareMetalSysreportArgs());
        }

        private List<string> GetRegularSysreportArgs()
        {
            string outputFlag = string.Format("{0}{1}", OutputFlagPrefix, outputPrefix);

            // Paths are quoted because the arguments are joined with spaces into one command line;
            // the order is script path, sysreport type for the token, output folder, then the
            // flags.
            List<string> args = new List<string>
            {
                "\"" + sysreportPath + "\"",
                T.Self.GetSysreportType(token).ToString(),
                "\"" + sysreportDir + "\"",
                outputFlag,
                quietFlag,
                elevateFlag
            };

            return args;
        }

        private List<string> GetBareMetalSysreportArgs()
        {
            List<string> args = GetRegularSysreportArgs();

            // Bare-metal arguments are the regular list with the system volume and the WinPE flag
            // appended.
            string systemDriveFlag = string.Format("{0}{1}", SystemDrivePrefix, SystemFolders.GetSystemVolume());
            args.Add(systemDriveFlag);

            args.Add(winpeFlag);

            return args;
        }

        private void ExecuteSysreportScript(List<string> args)
        {
            logger.InfoFormat("Running sysreport {0} {1}", cscriptPath, args);

            int exitCode;
            string allArgs = String.Join(" ", args.ToArray());
            // Blocks until cscript exits or Constants.SysreportTimeout passes; the returned flag
            // is true on timeout.
            bool timeoutOccured =  T.Self.ShellExecuteTillQuit(cscriptPath, allArgs, Constants.SysreportTimeout, out exitCode);

            VerifySysreportRanCorrectly(timeoutOccured,exitCode);
        }

        private void VerifySysreportRanCorrectly(bool timeoutOccurred,int exitCode)
        {
            // Checks run in order: a timeout wins over everything, and a missing archive is
            // reported before any nonzero exit code, whose value travels as the exception message.
            if (timeoutOccurred)
            {
                throw new DesktopServiceException(EventCodes.MajorCode.FAILED_TO_COLLECT_SYSREPORT, EventCodes.MinorCode.FAILED_TO_COLLECT_SYSREPORT_TIMEOUT);
            }

            if (!SysreportExists())
            {
                throw new DesktopServiceException(EventCodes.MajorCode.FAILED_TO_COLLECT_SYSREPORT,
                                                  EventCodes.MinorCode.FAILED_TO_COLLECT_SYSREPORT_FILE_DOESNT_EXIST);
            }

            if (exitCode != 0)
            {
                throw new DesktopServiceException(EventCodes.MajorCode.FAILED_TO_COLLECT_SYSREPORT,
                                                  EventCodes.MinorCode.FAILED_TO_COLLECT_SYSREPORT_EXECUTION_FAILED,exitCode.ToString(),null);
            }
        }

        private void SafeDeleteSysreportDir()
        {
            try
            {
                T.Self.RecursiveDirectoryDelete(sysreportDir);
            }
            catch (Exception exception)
            {
                logger.WarnFormat("Failed deleting {0}: {1}", sysreportDir, exception.Message);
            }
        }
    }
}
