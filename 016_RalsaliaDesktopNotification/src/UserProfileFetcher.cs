/*
 * Gathers a snapshot of the current user's profile and decides whether a path is a user folder
 * that may be used. GetUserProfile fills each folder field through helpers that pick a path by OS
 * version: shell libraries from Windows 7, plain special folders before that, and SkyDrive only
 * from Windows 8. Certificate and library lookups catch their own exceptions and return empty
 * values, so one failing source does not stop the rest. IsSafeUserProfileFolder rejects a drive
 * root and any other user's folder under the user repository.
 */
namespace Ralsalia.Desktop.Notification
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;

    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;

    using T = Desktop.T;

    public class UserProfileFetcher
    {
        /// <summary>
        /// Folder name, under the user repository, of the shared profile that SafeUserPath allows
        /// alongside the current user's own folder.
        /// </summary>
        private const string PublicProfile = "Public";
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UserProfileFetcher));

        /// <summary>
        /// Documents, Pictures and Music fall back to a special folder on older systems, while
        /// Videos is simply empty there and SkyDrive is null before Windows 8.
        /// </summary>
        public static UserProfile GetUserProfile()
        {
            var userProfile = new UserProfile()
                                  {
                                      IsLocalUser = T.Self.IsLocalUser(),
                                      Sid = T.Self.GetCurrentUserSid(),
                                      UserName = T.Self.GetUserName(),
                                      Desktop = GetShellFolder(Environment.SpecialFolder.DesktopDirectory),
                                      Favorites = GetShellFolder(Environment.SpecialFolder.Favorites),
                                      Documents = GetLibrary(Environment.SpecialFolder.Personal, KnownShellFolder.DocumentsLibrary),
                                      Pictures = GetLibrary(Environment.SpecialFolder.MyPictures, KnownShellFolder.PicturesLibrary),
                                      Music = GetLibrary(Environment.SpecialFolder.MyMusic, KnownShellFolder.MusicLibrary),
                                      Videos = GetOnlyWin7Library(KnownShellFolder.VideosLibrary),
                                      SkyDrive = GetOnlyWin8KnownFolder(ShellOperation.FOLDERID_SkyDrive),
                                      Certificates = SafeCollectCertificates(),
                                      Wallpapers = T.Self.GetCurrentWallpaperPaths()
                                  };
            return userProfile;
        }

        /// <summary>
        /// Returns null below Windows 8, so callers must expect a missing SkyDrive path.
        /// </summary>
        private static string GetOnlyWin8KnownFolder(Guid knownFolderId)
        {
            if (IsLowerThanWin8())
            {
                return null;
            }

            return T.Self.GetKnownFolderForCurrentUser(knownFolderId);
        }

        /// <summary>
        /// Any exception becomes an empty array, so Certificates is never null after a failure.
        /// </summary>
        private static CertificateItem[] SafeCollectCertificates()
        {
            try
            {
                logger.TraceFormat("Collecting certificates...");
                var certCollection = new List<CertificateItem>(T.Self.CollectCertificates());
                logger.TraceFormat("Done collecting certificates (collected {0} certificates).", certCollection.Count);
                return certCollection.ToArray();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Couldn't collect certificates for user, error: {0}", e.Message);
                return new CertificateItem[0];
            }
        }

        /// <summary>
        /// Unlike GetLibrary there is no special-folder fallback: before Windows 7 the result is an
        /// empty ShellLibrary.
        /// </summary>
        private static ShellLibrary GetOnlyWin7Library(KnownShellFolder knownFolder)
        {
            if (OsHasLibrarySupport())
            {
                return SafeGetLibrary(knownFolder);
            }

            return new ShellLibrary();
        }

        /// <summary>
        /// From Windows 7 the shell library is used, which can span several folders; before that
        /// the special folder is wrapped as a library with one folder.
        /// </summary>
        private static ShellLibrary GetLibrary(Environment.SpecialFolder specialFolder, KnownShellFolder knownFolder)
        {
            if (OsHasLibrarySupport())
            {
                return SafeGetLibrary(knownFolder);
            }

            return GetShellLibrary(specialFolder);
        }

        private static bool OsHasLibrarySupport()
        {
            return Ralsalia.Common.OsVersionUtils.IsWin7OrLaterAnyBitness(T.Self.GetOsVersion());
        }

        private static bool IsLowerThanWin8()
        {
            return !Ralsalia.Common.OsVersionUtils.IsWin8OrLaterAnyBitness(T.Self.GetOsVersion());
        }

        /// <summary>
        /// Failures are logged as warnings and give an empty ShellLibrary instead of an exception.
        /// </summary>
        private static ShellLibrary SafeGetLibrary(KnownShellFolder knownFolder)
        {
            try
            {
                return T.Self.GetShellLibrary(knownFolder);
            }
            catch (Exception e)
            {
                logger.WarnFormat("SafeGetLibrary failed with {0}", e);
                return new ShellLibrary();
            }
        }

        private static ShellFolder GetShellFolder(Environment.SpecialFolder specialFolder)
        {
            var shFolder = new ShellFolder()
                               {
                                   Path = T.Self.GetFolderPath(specialFolder)
                               };

            shFolder.DisplayName = GetLocalizedDisplayName(shFolder.Path);
            return shFolder;
        }

        /// <summary>
        /// On XP the display name is just the last path segment; later systems ask the shell for
        /// the localized name.
        /// </summary>
        private static string GetLocalizedDisplayName(string path)
        {
            if (Ralsalia.Common.OsVersionUtils.IsXp(T.Self.GetOsVersion()))
            {
                return Ralsalia.Common.PathUtils.FileName(path);
            }

            return T.Self.GetLocalizedShellName(path);
        }

        /// <summary>
        /// Gives the library the folder's display name, so old and new systems fill the same
        /// fields.
        /// </summary>
        private static ShellLibrary GetShellLibrary(Environment.SpecialFolder specialFolder)
        {
            var shLibrary = new ShellLibrary();
            var shFolder = GetShellFolder(specialFolder);
            shLibrary.DisplayName = shFolder.DisplayName;
            shLibrary.Folder = new[] { shFolder };
            return shLibrary;
        }

        /// <summary>
        /// Both checks must pass; NotVolumePath runs first and stops the check when it fails.
        /// </summary>
        public static bool IsSafeUserProfileFolder(string path, string userRepository, string myUserPath)
        {
            return NotVolumePath(path, userRepository) && SafeUserPath(path, userRepository, myUserPath);
        }

        /// <summary>
        /// Both strings must be non-empty, because the first character of each is read. Example
        /// with repository "C:\Users": "D:\" is on another drive and passes; "C:\" is only 3
        /// characters and fails; "C:\Data" passes.
        /// </summary>
        private static bool NotVolumePath(string path, string userRepository)
        {
            char driveLetter = userRepository[0];
            if (char.ToLowerInvariant(path[0]) != char.ToLowerInvariant(driveLetter))
            {
                return true;
            }

            return path.Length > @"X:\".Length;
        }

        /// <summary>
        /// The repository itself fails. A path inside it passes only when it lies under myUserPath
        /// or the repository's Public folder, as PathUtils.IsChild judges it; a path outside it
        /// passes. Example with repository "C:\Users" and myUserPath "C:\Users\me":
        /// "C:\Users\Public\Music" passes, "C:\Users\other\Docs" fails, "D:\Data" passes.
        /// </summary>
        private static bool SafeUserPath(string path, string userRepository, string myUserPath)
        {
            if (!string.Equals(path, userRepository, StringComparison.OrdinalIgnoreCase))
            {
                if (Ralsalia.Common.PathUtils.IsChild(path, userRepository))
                {
                    string publicUserPath = Ralsalia.Common.PathUtils.FullPath(userRepository, PublicProfile);
                    return Ralsalia.Common.PathUtils.IsChild(path, myUserPath) || Ralsalia.Common.PathUtils.IsChild(path, publicUserPath);
                }

                return true;
            }

            return false;
        }
    }
}
