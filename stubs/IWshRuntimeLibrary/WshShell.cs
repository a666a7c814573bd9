// Stand-in for IWshRuntimeLibrary.WshShell (Windows Script Host COM interop, Windows only):
// CreateShortcut goes to the system's WScript.Shell COM object by late binding. Where that object
// does not exist (not Windows) the call throws.
using System;
using System.Reflection;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        /// <summary>
        /// Opens (or prepares) the shortcut at the given path; the result is an IWshShortcut.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            Type type = Type.GetTypeFromProgID("WScript.Shell", true);
            object shell = Activator.CreateInstance(type);
            object shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { pathLink });
            return new WshShortcut(shortcut);
        }
    }
}
