/*
 * Declares read-only system locations as strings: program files (native and x86), program data,
 * and the system and Windows directories. It also gives arrays of user profile and temporary
 * internet file directories, and the machine SID as a SecurityIdentifier.
 */
using System.Security.Principal;

namespace Ralsalia.Desktop.Service
{
    public interface IFutureSystem
    {
        string ProgramFilesPath { get; }
        string ProgramFilesX86Path { get; }
        string ProgramDataDirectory { get; }
        string SystemDirectory { get; }
        string WindowsDirectory { get; }
        string[] AnyUserProfileDirectories { get; }
        string[] AnyUserTempInternetFiles { get; }
        SecurityIdentifier MachineSid { get; }
    }
}
