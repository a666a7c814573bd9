using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Desktop.Service;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    /// <summary>
    /// The rules that the wrappers over Win32Api keep around a failed call's error code. Win32Api's
    /// native calls do not run here, so the world hands out a Win32 layer whose calls answer as
    /// each test sets them, under the call's name, with the call's arguments (out ones set in
    /// place); the answer's error code is the world's last error.
    /// </summary>
    [Collection("World")]
    public class Win32ErrorRuleTests
    {
        private readonly TestWorld world = new TestWorld();
        private readonly Dictionary<string, Func<object[], object>> calls = new Dictionary<string, Func<object[], object>>();

        public Win32ErrorRuleTests()
        {
            world.Win32Api = (IWin32Api)new CallLayer(typeof(IWin32Api), calls).GetTransparentProxy();
        }

        private void Fails(string call, int error, object result)
        {
            calls[call] = args => { world.LastWin32Error = error; return result; };
        }

        [Fact]
        public void AMissingFileOrDirectoryIsNoFailureOtherErrorsThrow()
        {
            var fileSystem = new Win32FileSystem();

            Fails("DeleteFile", Win32.ErrorFileNotFound, false);
            fileSystem.DeleteFile(@"C:\gone.txt");
            Fails("DeleteFile", Win32.ErrorAccessDenied, false);
            Assert.Throws<FileWin32Exception>(() => fileSystem.DeleteFile(@"C:\locked.txt"));

            Fails("RemoveDirectory", Win32.Errors.ERROR_DIR_NOT_EMPTY, false);
            fileSystem.RemoveDirectorySilent(@"C:\full");
            Fails("RemoveDirectory", Win32.ErrorAccessDenied, false);
            Assert.Throws<FileWin32Exception>(() => fileSystem.RemoveDirectorySilent(@"C:\locked"));

            FindFirstFileFails(Win32.ErrorPathNotFound);
            Assert.Null(fileSystem.GetFileInfo(@"C:\no\such.txt"));
            FindFirstFileFails(Win32.ErrorAccessDenied);
            Assert.Equal(Win32.ErrorAccessDenied, Assert.Throws<FileWin32Exception>(() => fileSystem.GetFileInfo(@"C:\locked.txt")).NativeErrorCode);
        }

        private void FindFirstFileFails(int error)
        {
            calls["FindFirstFile"] = args => { args[1] = new Win32Defs.FileSystemEntryInfo(); world.LastWin32Error = error; return Win32.InvalidHandleValue; };
        }

        [Fact]
        public void AListingEndsAtNoMoreFilesSkipsDotsAndIsEmptyForAMissingPath()
        {
            var names = new Queue<string>(new[] {".", "..", "a.txt"});
            calls["FindFirstFile"] = args => { args[1] = new Win32Defs.FileSystemEntryInfo {cFileName = names.Dequeue()}; return new IntPtr(7); };
            calls["FindNextFile"] = args =>
            {
                string name = names.Count > 0 ? names.Dequeue() : null;
                args[1] = new Win32Defs.FileSystemEntryInfo {cFileName = name};
                world.LastWin32Error = Win32.ErrorNoMoreFiles;
                return name != null;
            };
            var closed = new List<IntPtr>();
            calls["FindClose"] = args => { closed.Add((IntPtr)args[0]); return true; };

            Assert.Equal(new[] {"a.txt"}, new DirectoryEnumerable(@"C:\dir").Select(e => e.cFileName).ToArray());
            Assert.Equal(new[] {new IntPtr(7)}, closed);

            calls["FindNextFile"] = args => { args[1] = new Win32Defs.FileSystemEntryInfo(); world.LastWin32Error = Win32.ErrorAccessDenied; return false; };
            names.Enqueue("b.txt");
            Assert.Equal(Win32.ErrorAccessDenied, Assert.Throws<Win32Exception>(() => new DirectoryEnumerable(@"C:\dir").ToArray()).NativeErrorCode);

            FindFirstFileFails(Win32.ErrorFileNotFound);
            Assert.Empty(new DirectoryEnumerable(@"C:\none"));
        }

        [Fact]
        public void AMissingRegistryValueIsNoSuchValueOtherCodesThrowThemselves()
        {
            var registry = new Win32Registry();
            int code = Win32.ErrorFileNotFound;
            calls["RegQueryValueEx"] = args => code;
            uint type, size;

            Assert.Throws<NoSuchValueException>(() => registry.RegQueryValue(IntPtr.Zero, "Missing", out type, out size));
            code = Win32.ErrorAccessDenied;
            Assert.Equal(Win32.ErrorAccessDenied, Assert.Throws<Win32Exception>(() => registry.RegQueryValue(IntPtr.Zero, "Locked", out type, out size)).NativeErrorCode);
        }

        [Fact]
        public void EncryptingDuringShutdownIsAWin32ErrorAndTheSystemBitIsTakenOffFirst()
        {
            var fileSystem = new Win32FileSystem();
            var attributes = new List<System.IO.FileAttributes>();
            calls["GetFileAttributes"] = args => (uint)(System.IO.FileAttributes.System | System.IO.FileAttributes.Archive);
            calls["SetFileAttributes"] = args => { attributes.Add((System.IO.FileAttributes)args[1]); return true; };

            Fails("EncryptFile", 1115 /* ERROR_SHUTDOWN_IN_PROGRESS */, false);
            Assert.IsType<Win32Exception>(Assert.ThrowsAny<Exception>(() => fileSystem.EncryptFile(@"C:\pagefile.sys")));
            Assert.Equal(System.IO.FileAttributes.Archive, Assert.Single(attributes));

            Fails("EncryptFile", Win32.ErrorAccessDenied, false);
            Assert.Throws<CantEncryptFileException>(() => fileSystem.EncryptFile(@"C:\pagefile.sys"));
        }
    }
}
