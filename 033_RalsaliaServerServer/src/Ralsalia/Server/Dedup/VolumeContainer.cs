using System;
using System.Collections.Generic;

namespace Ralsalia.Server.Dedup
{
    /// <summary>
    /// The volumes a CVD backs up, kept in the order they were added, as a CVD's volume list
    /// (volumes.lst, Pvd.PvdDriveLetters) writes them: "C:\;D:\".
    /// </summary>
    public class VolumeContainer : IVolumeContainer
    {
        private const char Separator = ';';
        private const string DriveSuffix = @":\";

        private readonly List<char> volumes = new List<char>();

        /// <summary>
        /// Adds the volumes of a list such as "C:\;D:\" (the letter of each item counts).
        /// </summary>
        public void PopulateVolumes(string volumeList)
        {
            foreach (string item in volumeList.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = item.Trim();
                if (name.Length > 0)
                {
                    AddVolume(name[0]);
                }
            }
        }

        public void AddVolume(char volume)
        {
            volume = char.ToUpperInvariant(volume);
            if (!volumes.Contains(volume))
            {
                volumes.Add(volume);
            }
        }

        public void DeleteVolume(char volume)
        {
            volumes.Remove(char.ToUpperInvariant(volume));
        }

        /// <summary>
        /// The list in the form PopulateVolumes reads.
        /// </summary>
        public string CalcVolumeList()
        {
            return string.Join(Separator.ToString(), volumes.ConvertAll(v => v + DriveSuffix).ToArray());
        }
    }
}
