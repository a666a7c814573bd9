/*
 * Holds the folder paths and machine SID of a target system. The constructor fills them once, by
 * expanding named macros through the given expander. Every property has a private setter, so the
 * values do not change after construction.
 */
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
   public class FutureSystem : IFutureSystem
   {
      public FutureSystem(IMacroExpander expander, SecurityIdentifier futureSid)
      {
         MachineSid = futureSid;
         SetFuturePaths(expander);
         logger.TraceFormat("Future machine SID = {0}", futureSid);
      }

      private readonly ILogger logger = LogFactory.GetLogger(typeof (FutureSystem));

      private void SetFuturePaths(IMacroExpander expander)
      {
         string[] paths;
         paths = expander.Expand(MacroExpander.ToMacroName("programfiles"));
         // The first expansion of programfiles is the main folder. A second result, when there is
         // one, becomes the x86 folder; otherwise ProgramFilesX86Path stays null.
         ProgramFilesPath = paths[0];
         if (paths.Length > 1)
            ProgramFilesX86Path = paths[1];
         WindowsDirectory = expander.Expand(MacroExpander.ToMacroName("windows"))[0];
         // The system directory is not expanded. It is built from the Windows directory, so the
         // two always agree.
         SystemDirectory = PathUtils.FullPath(WindowsDirectory, @"\system32");
         ProgramDataDirectory = expander.Expand(MacroExpander.ToMacroName("programdata"))[0];
         // These two keep every expansion, not only the first, because the macro can yield one
         // path per user.
         AnyUserProfileDirectories = expander.Expand(MacroExpander.ToMacroName("anyuserprofile"));
         AnyUserTempInternetFiles = expander.Expand(MacroExpander.ToMacroName("anyusertempinternetfiles"));
      }

      public string ProgramFilesPath { get; private set; }
      public string ProgramFilesX86Path { get; private set; }
      public string SystemDirectory { get; private set; }
      public string WindowsDirectory { get; private set; }
      public string ProgramDataDirectory { get; private set; }
      public string[] AnyUserProfileDirectories { get; private set; }
      public string[] AnyUserTempInternetFiles { get; private set; }
      public SecurityIdentifier MachineSid { get; private set; }
   }
}
