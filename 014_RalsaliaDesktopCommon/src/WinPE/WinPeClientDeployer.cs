/*
 * Upgrades an installed copy in place from a bundle executable. It extracts the bundle, and from
 * it the MSI matching the process bitness, into temporary folders, then stages the MSI files under
 * a new folder with their directory layout decoded from the file names. Next it stops two
 * processes, unloads a filter driver, renames the installed files to old_ copies, copies the
 * staged files in, moves the bundle into the program folder, and ends the process with a success
 * exit code. DeployForUpgrade fixes this order, and the staging and replacing steps log and
 * rethrow, so a failure stops every later step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.SDLL;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Common.WinPE {
  public class WinPeClientDeployer : IWinPeClientDeployer {
    private IExtractor extractor;
    private static IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();

    /// <summary>
    /// Static, but assigned only by InitializeLogger, which the constructor calls; the static
    /// helpers that log depend on an instance having been constructed first.
    /// </summary>
    private static ILogger logger;

    private string originalMirageFolder = T.Self.GetPathLore().GetPath(SpecialPath.ProgramDir);
    /// <summary>
    /// Each working folder appends a suffix to its own GetTempFileName result; they are fixed once
    /// per instance, so every step and the cleanup use the same paths.
    /// </summary>
    private string newMirageFolder = T.Self.GetTempFileName() + "_newMirage";
    private string extractedMsiFolder = T.Self.GetTempFileName() + "_extractedMsi";
    private string extractedBundleFolder = T.Self.GetTempFileName() + "_extractedBundle";
    private string bundleFileName = "Ralsalia.Desktop.Install.Bundle.exe";

    public string OriginalMirageFolder {
      get { return originalMirageFolder; }
    }

    public string NewMirageFolder {
      get { return newMirageFolder; }
    }

    public string ExtractedMsiFolder {
      get { return extractedMsiFolder; }
    }

    public string ExtractedBundleFolder {
      get { return extractedBundleFolder; }
    }

    public bool IsX64 {
      // True in a 64-bit process (8-byte pointers); DeployForUpgrade passes its negation to
      // ExtractBundle as isX86.
      get { return IntPtr.Size == 8; }
    }

    public List<string> ExcludeList { 
      get { return excludeList; }
    }

    /// <summary>
    /// Matched by file name alone, in any subfolder, with exact case-sensitive comparison; files
    /// with these names are neither renamed to old_ nor copied over.
    /// </summary>
    private List<string> excludeList = new List<String>() {
        "7z.exe", "7z.dll", "Ralsalia.Desktop.PE.exe.Config" 
      };

    public WinPeClientDeployer(IExtractor fileExtractor) {
      extractor = fileExtractor;

      try
      {
        InitializeLogger();
      }
      catch (Exception e)
      {
        // A logging setup failure is wrapped so that construction fails outright instead of
        // leaving the static logger unset.
        throw new TypeInitializationException("Cannot initialize logger!", e);
      }
    }

    public WinPeClientDeployer() : this(new Extractor()) { }

    public void DeployForUpgrade(string bundleFilePath) {
      ValidateBundleFilePath(bundleFilePath);

      ExtractBundle(bundleFilePath, !IsX64);

      CopyFilesToDestinations();

      // Processes and the driver are stopped only after extraction and staging succeed, so a
      // failure in those steps leaves the running installation untouched.
      StopRunningComponents();

      PlaceNewFilesInMirageFolder();

      CopyBundleToMirageFolder(bundleFilePath);

      CompleteAndExit();
    }

    private static void ValidateBundleFilePath(string bundleFilePath) {
      logger.Info("Validating bundle file path");

      if (string.IsNullOrEmpty(bundleFilePath))
      {
        throw new ArgumentNullException("bundleFilePath", "Bundle file name cannot be null");
      }

      if (!T.Self.FileExists(bundleFilePath))
      {
        throw new ArgumentException("Bundle file name does not exist.");
      }
    }

    /// <summary>
    /// Waits two seconds before and after removing the temporary folders, renames the config file,
    /// then ends the process, so no code after DeployForUpgrade's call runs.
    /// </summary>
    private void CompleteAndExit() {
      logger.Info("Upgrade completed.");
      Console.WriteLine("Upgrade completed.");
      Thread.Sleep(2000);

      ClearTempFolders();
      Thread.Sleep(2000);

      FixConfigFile(OriginalMirageFolder);

      // notify the deployment controller 
      T.Self.EnvironmentExit((int)ExitCode.ExitCodeCompletedSuccess);
    }

    private void ClearTempFolders() {
      try {
        // The deletions run in order; the first failure skips the rest and is only logged, so the
        // exit still follows.
        DeletePath(ExtractedBundleFolder);
        DeletePath(ExtractedMsiFolder);
        DeletePath(NewMirageFolder);
      }
      catch (Exception e) {
        logger.Warn("Failed to delete temporary folders", e);
      }
    }

    /// <summary>
    /// throws an exception if something goes wrong
    /// </summary>
    private void DeletePath(string path) {
      // If the file-system delete throws, a recursive Directory.Delete is tried; a failure there
      // propagates to ClearTempFolders.
      try {
        fileSystem.DeletePath(path);
      }
      catch (Exception) {
        //workaround for the rare case of locked directory
        Directory.Delete(path, true);
      }
      
    }

    public void InitializeLogger() {
      var configFilePath = LogAdapter.GetLog4NetConfigFilePath();
      log4net.Config.XmlConfigurator.Configure(new FileInfo(configFilePath));
      logger = LogFactory.GetLogger(typeof(WinPeClientDeployer));
    }
    
    private void CopyToDestination(string destinationFileName, string sourceFile) {
      try {
        // Example: a name of Drivers\x.sys lands at NewMirageFolder\Drivers\x.sys; the Replace
        // collapses a doubled backslash, as when the decoded name itself starts with one.
        var fullPath = String.Format(@"{0}\{1}", NewMirageFolder, destinationFileName).Replace("\\\\", "\\");
        var dirPath = PathUtils.DirName(fullPath);
        if (!fileSystem.DirectoryExists(dirPath))
        {
          fileSystem.CreateDirectory(dirPath);
        }
        // The file is moved, not copied, so each file leaves the extracted MSI folder. A failure
        // here is logged and rethrown, so the upgrade stops before any old file is replaced.
        fileSystem.MoveFile(sourceFile, fullPath);
      }
      catch (Exception e)
      {
        logger.Warn("Failed to copy file to destination: " + destinationFileName, e);
        throw;
      }
    }

    /// <summary>
    /// Runs fltMC "unload mirage" up to five times, one second apart, and returns on exit code 0.
    /// After five misses it throws InvalidOperationException carrying the last exception caught, or
    /// a plain Exception when every attempt simply returned a nonzero code.
    /// </summary>
    private void UnloadMirageDriver() {
      var exception = new Exception();
      // try 5 times to unload mirage driver
      for(int i = 0; i < 5; i++) {
        try {
          var startInfo = new System.Diagnostics.ProcessStartInfo("fltMC.exe", "unload mirage");
          var process = T.Self.StartProcess(startInfo);
          process.WaitForExit();
          if(process.ExitCode == 0) {
            return;
          }
        }
        catch (Exception e) {
          exception = e;
        }
        Thread.Sleep(1000);
      }
      logger.Warn("failed to unload mirage driver");
      throw new InvalidOperationException("failed to unload mirage driver", exception);
    }

    private void StopProcess(string processName) {
      try
      {
        // Every process with this name is killed, and finding none is not an error; any exception
        // from listing or killing is logged and rethrown.
        IProcess[] processes = T.Self.GetProcessesByName(processName);
        if (processes.Any())
        {
          foreach (IProcess pr in processes)
          {
            pr.SafeKill();
          }
        }
      }
      catch (Exception e)
      {
        logger.Error("Failed to list processes! ", e);
        throw;
      }
    }

    private void PlaceNewFilesInMirageFolder() {
      logger.InfoFormat("Moving new version from {0} to {1}", NewMirageFolder, OriginalMirageFolder);

      try
      {
        // Both file lists are taken before anything moves, so files renamed to old_ never appear
        // in the copy loop. Old files are renamed first, which frees each name before the new file
        // is copied to it.
        var newFiles = T.Self.GetFiles(NewMirageFolder, "*.*", SearchOption.AllDirectories);
        var originalFiles = T.Self.GetFiles(OriginalMirageFolder, "*.*", SearchOption.AllDirectories);

        foreach (string file in originalFiles.Where(file => !ExcludeList.Contains(PathUtils.FileName(file))))
        {
          RenameOrDeleteOldFile(file);
        }

        foreach (string file in newFiles.Where(file => !ExcludeList.Contains(PathUtils.FileName(file))))
        {
          MoveNewFileToMirageService(file);
        }
      }
      catch (Exception e)
      {
        logger.Warn("Failed to rename Mirage Service folders.", e);
        throw;
      }
    }

    private void CopyBundleToMirageFolder(string bundleFilePath) {
      logger.InfoFormat("Moving {0} to {1}", bundleFilePath, OriginalMirageFolder);
      try
      {
        fileSystem.MoveFile(bundleFilePath, PathUtils.FullPath(originalMirageFolder, bundleFileName));
      }
      catch (Exception e)
      {
        logger.Warn("Failed to move Mirage bundle to mirage program dir.", e);
        throw;
      }
    }

    private void MoveNewFileToMirageService(string newFile) {
      try {
        // The subfolder below NewMirageFolder is kept: NewMirageFolder\sub\a.dll is copied to
        // OriginalMirageFolder\sub\a.dll.
        fileSystem.CopyFile(newFile,
                             PathUtils.FullPathIgnoreEmptyComponent(OriginalMirageFolder, GetMirageSubfolder(newFile),
                                                                     PathUtils.FileName(newFile)), false);
      } catch (Exception e) {
        logger.Warn("Falied to copy file", e);
        throw;
      }
    }

    private string GetMirageSubfolder(string newFile) {
      // For a file directly in NewMirageFolder this leaves an empty string.
      return PathUtils.DirName(newFile).Replace(NewMirageFolder, "");
    }
    
    private static void RenameOrDeleteOldFile(string original) {
      // Files already named old_ are left alone. Otherwise a\b.dll becomes a\old_b.dll, and any
      // existing old_b.dll is deleted first, with errors ignored, so the move can take that name.
      if (!PathUtils.FileName(original).StartsWith("old_")) {
        var oldFile = original.Replace(PathUtils.FileName(original), "old_" + PathUtils.FileName(original));
        try {
          fileSystem.DeleteFile(oldFile);
        } catch (Exception) {
        }

        fileSystem.MoveFile(original, oldFile);
      }
    }

    private static void FixConfigFile(string mirageFilePath) {
      try {
        logger.WarnFormat("Fixing config files. ({0})", mirageFilePath);
        // Renames the service config to the PE config name in the given folder; a failure is only
        // logged, so it does not stop the exit.
        fileSystem.MoveFile(String.Format(@"{0}\{1}", mirageFilePath, @"ralsalia.desktop.service.exe.config"), String.Format(@"{0}\{1}", mirageFilePath, @"ralsalia.desktop.pe.exe.config"));
      } catch (Exception e) {
        // will throw exception if file does not exist.
        logger.Warn("failed to fox config file!", e);
      }
    }

    private void CopyFilesToDestinations() {
      logger.InfoFormat("CopyFilesToDestinations from {0} to {1}", ExtractedMsiFolder, NewMirageFolder);
      try {

        var filesToCopy = T.Self.GetFiles(ExtractedMsiFolder, "*.*", SearchOption.AllDirectories);
        foreach (var file in filesToCopy) {
          string destinationFileName = PathUtils.FileName(file);
          if (destinationFileName != null)
          {
            // Names encode folders and hyphens: _8_8 becomes a backslash and _9_9 a hyphen, so
            // bin_8_8my_9_9lib.dll is staged as bin\my-lib.dll.
            destinationFileName = destinationFileName.Replace("_8_8", @"\").Replace("_9_9", "-");

            // skip files that are only for 32-bit or 64-bit
            if (!BadMsiEntriesAdditionalToX86AndX64(destinationFileName))
            CopyToDestination(destinationFileName, file);
          }
        }
      } catch (Exception e) {
        // Errors are logged and rethrown, so the upgrade stops when staging is incomplete.
        logger.Error("Failed to copy files to destination.", e);
        throw;
      }
    }

    private static bool BadMsiEntriesAdditionalToX86AndX64(string fileName) {
      return fileName.Contains("var.Platform");
    }

    private void StopRunningComponents() {
      // Release of config and notification exe files:
      logger.Info("Stopping running services");
      StopProcess("Ralsalia.Desktop.Notification");
      StopProcess("Ralsalia.Desktop.Configurator");

      // Release driver:
      UnloadMirageDriver();
    }

    /// <summary>
    /// Neither extraction deletes its input; the bundle file itself is moved into the program
    /// folder later by CopyBundleToMirageFolder.
    /// </summary>
    private void ExtractBundle(string bundleFilePath, bool isX86) {
      logger.InfoFormat("Extracting bundle from {0} to {1}. isx86={2}", bundleFilePath, ExtractedBundleFolder, isX86);

      try
      {
        // Extract bundle:
        extractor.Extract(bundleFilePath, ExtractedBundleFolder, false);
        // Extract the appropriate msi file:
        string relMsiPath = isX86 ? ExtractedBundleFolder + "\\1001" : ExtractedBundleFolder + "\\1002";
        // The MSI is taken from the bundle folder, under the name chosen by isX86, and is
        // extracted on its own into ExtractedMsiFolder.
        extractor.Extract(relMsiPath, ExtractedMsiFolder, false);
      }
      catch (Exception e)
      {
        logger.Error("Failed to extract bundle or msi.", e);
        throw;
      }
    }
  }
}
