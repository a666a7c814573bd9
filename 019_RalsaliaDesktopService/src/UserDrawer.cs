using System;
using System.Collections.Generic;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
	/// <summary>
	/// Keeps the SID-to-profile map in memory and mirrors it to an XML file. The lock guards the
	/// map and the file writes, so an older snapshot never overwrites a newer one.
	/// </summary>
	public class UserDrawer : IUserDrawer
	{
        private readonly ILogger logger = LogFactory.GetLogger(typeof(UserDrawer));
        Dictionary<String, UserProfile> sidToUserProfile;
        string userProfilesPath;
        IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        object sidToUserProfileLockObject = new object();

		public UserDrawer()
		{
			userProfilesPath = T.Self.GetPathLore().GetPath(SpecialPath.UserProfilesPath);
			ReadUserProfiles();
		}

		private void ReadUserProfiles()
		{
            sidToUserProfile = new Dictionary<string, UserProfile>();

			// If the file is missing or unreadable, the map starts empty instead of failing
			// construction.
			if( !win32FileSystem.FileExists( userProfilesPath ) )
				return;

		    var allProfiles = SafeDeserializeProfiles();

			foreach( UserProfile profile in allProfiles )
			{
				// When SIDs repeat in the file, the last entry wins.
				sidToUserProfile[profile.Sid] = profile;
			}
		}

	    private UserProfile[] SafeDeserializeProfiles()
	    {
	        try
	        {
	            return T.Self.XmlDeserializeObject<UserProfiles>(userProfilesPath).Profiles;
	        }
	        catch (Exception e)
	        {
	            logger.WarnFormat(@"ReadUserProfiles: failed to read map from {0}, message: {1}", userProfilesPath, e.Message);
	            return new UserProfile[0];
	        }
	    }

	    public void AddUserProfile(UserProfile profile)
		{
            lock (sidToUserProfileLockObject)
            {
                // Adding a profile for a SID that is already present replaces the stored one.
                sidToUserProfile[profile.Sid] = profile;
                WriteUserProfiles();
            }
		}

		void WriteUserProfiles()
		{
			var save = new UserProfiles
            {
                Profiles = GetAllUserProfiles()
			};

			// The file is written to a temp file and then moved over the real one, so a failed
			// write leaves the previous file whole.
			T.Self.XmlSerializeObject(save, userProfilesPath + ".Temp");

            //The contents were written to userProfilesPath + ".Temp", now we make sure that userProfilesPath isn't missing at any given time
			win32FileSystem.MoveFile(userProfilesPath + ".Temp", userProfilesPath);
		}

		public UserProfile[] GetAllUserProfiles()
		{
            lock (sidToUserProfileLockObject)
            {
                var allProfiles = new List<UserProfile>(sidToUserProfile.Values);
                //This is really ugly. we need to return a copy of the list so that users of the function
                //won't try and do something like iterate over the collection while we're updating it
                return allProfiles.ToArray();
            }
		}

		public String[] GetAllShellPaths()
		{
			var waa = new List<String>();
            lock (sidToUserProfileLockObject)
            {
                foreach( var profile in sidToUserProfile.Values )
			    {
				waa.AddRange(profile.GetAllShellPaths());
			    }
            }
			return waa.ToArray();
		}

		public String[] GetShellPaths(UserProfile.ShellFolderType folder)
		{
		    List<string> waa = new List<string>();
            lock (sidToUserProfileLockObject)
            {
                foreach( var profile in sidToUserProfile.Values )
			    {
				    waa.AddRange(profile.GetShellPaths(folder));
			    }
            }
			return waa.ToArray();
		}
		
		public String[] GetWallpaperPaths()
		{
			var waa = new List<String>();
            lock (sidToUserProfileLockObject)
            {
                foreach( var profile in sidToUserProfile.Values )
			    {
				    if( profile.Wallpapers != null )
					    waa.AddRange(profile.Wallpapers);
			    }
            }

			return waa.ToArray();
		}
	}
}
