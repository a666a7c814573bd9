/*
 * Holds a plain snapshot of one Windows Update COM update: its title, its type turned into text,
 * and whether it is already downloaded. The parameterless constructor leaves all three unset.
 */
using System;
using WUApiLib;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class PendingWindowsUpdate : IPendingWindowsUpdate
    {
        public PendingWindowsUpdate()
        {
        }

        public PendingWindowsUpdate(IUpdate comUpdateObject)
        {
            this.Name = comUpdateObject.Title;
            this.Type = comUpdateObject.Type.ToString();
            this.IsDownloaded = comUpdateObject.IsDownloaded;
        }

        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsDownloaded { get; set; }
    }
}
