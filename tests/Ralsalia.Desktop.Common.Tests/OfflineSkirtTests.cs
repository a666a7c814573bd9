using System;
using System.Collections.Generic;
using Ralsalia.Desktop.Service;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    /// <summary>
    /// Launching a child through OfflineSkirt. The Win32 layer and the hint pipe answer each call
    /// by its name, so the command line handed to CreateProcess can be read back.
    /// </summary>
    [Collection("World")]
    public class OfflineSkirtTests
    {
        private readonly PipeWorld world = new PipeWorld();
        private readonly Dictionary<string, Func<object[], object>> calls = new Dictionary<string, Func<object[], object>>();

        private class PipeWorld : TestWorld
        {
            public IHintPipe Pipe;
            public override IHintPipe CreateHintPipe() { return Pipe; }
        }

        [Fact]
        public void AnArgumentWithASpaceReachesTheChildAsOneArgument()
        {
            string commandLine = null;
            calls["CreateProcess"] = args =>
            {
                commandLine = (string)args[1];
                args[9] = new Win32Defs.PROCESS_INFORMATION {hProcess = new IntPtr(5), hThread = new IntPtr(6), dwProcessId = 7};
                return true;
            };
            calls["ResumeThread"] = args => 1u;
            calls["WaitForSingleObject"] = args => Win32Defs.WAIT_OBJECT_0;
            calls["GetExitCodeProcess"] = args => { args[1] = 0u; return true; };
            calls["CloseHandle"] = args => true;
            calls["Connect"] = calls["AnnounceTertiaryPid"] = calls["Dispose"] = args => null;
            world.Win32Api = (IWin32Api)new CallLayer(typeof(IWin32Api), calls).GetTransparentProxy();
            world.Pipe = (IHintPipe)new CallLayer(typeof(IHintPipe), calls).GetTransparentProxy();

            Assert.Equal(0, OfflineSkirt.Launch(@"C:\Mirage\Ralsalia.Desktop.DriverStoreUtil.exe", new List<string> {@"C:\Program Files\Mirage\drivers.xml"}));
            Assert.Equal(@"C:\Mirage\Ralsalia.Desktop.DriverStoreUtil.exe ""C:\Program Files\Mirage\drivers.xml""", commandLine);
        }
    }
}
