// Stand-in for the shortcut object of the Windows Script Host COM interop: reads the properties of
// the late-bound WScript.Shell shortcut it wraps.
using System.Reflection;

namespace IWshRuntimeLibrary
{
    internal class WshShortcut : IWshShortcut
    {
        private readonly object shortcut;

        public WshShortcut(object shortcut)
        {
            this.shortcut = shortcut;
        }

        public string TargetPath
        {
            get { return (string)shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null); }
        }
    }
}
