// Stand-in for IWshRuntimeLibrary.IWshShortcut (Windows Script Host COM interop): the shortcut
// properties that are read.
namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; }
    }
}
