/*
 * Reads a Windows shell library (Documents, Music, Videos or Pictures) through the Windows API
 * Code Pack. It copies the library's name and member folders into the serializable ShellLibrary
 * type. A static constructor derives a user repository path and a profile path from the AppData
 * folder once per process. IsSafeFolder uses those paths to drop folders that UserProfileFetcher
 * rejects. If the derivation failed, every folder is kept.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAPICodePack.Shell;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification
{
	public class RealShellLibrary
	{
		private static readonly ILogger logger;

		private static readonly string userRepository;

		private static readonly string userProfile;

		/// <summary>
		/// Suppose PathUtils.Split turns the AppData path into C, Users, name and so on. Then
		/// userRepository becomes C:\Users and userProfile becomes C:\Users\name. Any exception is
		/// only logged, which leaves both fields null.
		/// </summary>
		static RealShellLibrary()
		{
			logger = LogFactory.GetLogger(typeof(RealShellLibrary));
			try
			{
				string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				logger.TraceFormat("AppDataPath is {0}", folderPath);
				string[] array = PathUtils.Split(folderPath);
				userRepository = array[0] + ":\\" + array[1];
				userProfile = userRepository + "\\" + array[2];
			}
			catch (Exception ex)
			{
				logger.WarnFormat("Failed to get user profile and user repository {0}", ex.Message);
				logger.Trace(ex.ToString());
			}
		}

		public static Ralsalia.Common.SerializedObjects.ShellLibrary GetShellLibrary(KnownShellFolder knownFolder)
		{
			Ralsalia.Common.SerializedObjects.ShellLibrary shellLibrary = new Ralsalia.Common.SerializedObjects.ShellLibrary();
			// An unsupported enum value throws here, before any library is loaded.
			IKnownFolder knownFolder2 = TranslateKnownFolder(knownFolder);
			shellLibrary.DisplayName = knownFolder2.LocalizedName;
			shellLibrary.Folder = GetShellFolders(knownFolder2);
			return shellLibrary;
		}

		private static IKnownFolder TranslateKnownFolder(KnownShellFolder knownFolder)
		{
			switch (knownFolder)
			{
			case KnownShellFolder.DocumentsLibrary:
				return KnownFolders.DocumentsLibrary;
			case KnownShellFolder.MusicLibrary:
				return KnownFolders.MusicLibrary;
			case KnownShellFolder.VideosLibrary:
				return KnownFolders.VideosLibrary;
			case KnownShellFolder.PicturesLibrary:
				return KnownFolders.PicturesLibrary;
			default:
				throw new Exception("Unexpected known shell folder " + knownFolder);
			}
		}

		private static Ralsalia.Common.SerializedObjects.ShellFolder[] GetShellFolders(IKnownFolder knownFolder)
		{
			List<Ralsalia.Common.SerializedObjects.ShellFolder> list = new List<Ralsalia.Common.SerializedObjects.ShellFolder>();
			// The library is loaded read-only. Each member folder is disposed right after its name
			// and path are copied.
			using (Microsoft.WindowsAPICodePack.Shell.ShellLibrary shellLibrary = Microsoft.WindowsAPICodePack.Shell.ShellLibrary.Load(knownFolder, readOnly: true))
			{
				foreach (ShellFileSystemFolder item in shellLibrary)
				{
					using (item)
					{
						if (IsSafeFolder(item))
						{
							Ralsalia.Common.SerializedObjects.ShellFolder shellFolder = new Ralsalia.Common.SerializedObjects.ShellFolder();
							shellFolder.DisplayName = item.Name;
							shellFolder.Path = item.Path;
							list.Add(shellFolder);
						}
					}
				}
			}
			return list.ToArray();
		}

		private static bool IsSafeFolder(ShellFileSystemFolder folder)
		{
			// A null profile means the static constructor failed, so no folder is filtered out.
			if (userProfile == null)
			{
				return true;
			}
			return UserProfileFetcher.IsSafeUserProfileFolder(folder.Path, userRepository, userProfile);
		}
	}
}
