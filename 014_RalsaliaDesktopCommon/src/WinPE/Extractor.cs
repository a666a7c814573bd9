/*
 * Runs 7z.exe from the running executable's directory to extract an archive into a folder, waiting
 * for it to finish. The e command writes the extracted files straight into the output folder
 * without their stored paths, and -y answers every prompt with yes. Any failure, including an exit
 * code above 1, is wrapped in ExtractorFailedException. When deleteFile is set, the archive is
 * deleted in finally, whether or not extraction succeeded.
 */
using System;
using System.Diagnostics;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Common.WinPE {
  public class Extractor : IExtractor {
    public void Extract(string filePath, string outputDirPath, bool deleteFile) {
      var sevenZipFilePath = PathUtils.FullPath(PathUtils.DirName(T.Self.MyExecutablePath()), "7z.exe");
      string argument = String.Format("e \"{0}\" -y -r -o\"{1}\"", filePath, outputDirPath);
      try {
        var startInfo = new ProcessStartInfo(sevenZipFilePath, argument);
        var process = T.Self.StartProcess(startInfo);
        // A fatal exit code from the extraction tool is reported as an error; 1 is 7z's
        // non-fatal warning.
        process.WaitForExit();
        if (process.ExitCode > 1) {
          throw new InvalidOperationException(String.Format("7z.exe exited with code {0}", process.ExitCode));
        }
      } catch (Exception e) {
        throw new ExtractorFailedException(String.Format("Extractor failes to extract file {0} to output dir {1}", filePath, outputDirPath), e);
      } finally {
        if (deleteFile) {
          T.Self.GetWin32FileSystem().DeleteFile(filePath);
        }
      }
    }
  }
}
