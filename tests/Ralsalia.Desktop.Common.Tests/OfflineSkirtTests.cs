using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Ralsalia.Desktop.Service;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    /// <summary>
    /// Launching a child through OfflineSkirt. The Win32 layer and the hint pipe answer each call
    /// by its name (calls not set answer with their type's default), so the command line handed to
    /// CreateProcess can be read back.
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

        private class Layer : RealProxy
        {
            private readonly Dictionary<string, Func<object[], object>> calls;

            public Layer(Type type, Dictionary<string, Func<object[], object>> calls) : base(type) { this.calls = calls; }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                object[] args = call.Args;
                Func<object[], object> answer;
                object result = calls.TryGetValue(call.MethodName, out answer) ? answer(args) : null;
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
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
            world.Win32Api = (IWin32Api)new Layer(typeof(IWin32Api), calls).GetTransparentProxy();
            world.Pipe = (IHintPipe)new Layer(typeof(IHintPipe), calls).GetTransparentProxy();

            Assert.Equal(0, OfflineSkirt.Launch(@"C:\Mirage\Ralsalia.Desktop.DriverStoreUtil.exe", new List<string> {@"C:\Program Files\Mirage\drivers.xml"}));
            Assert.Equal(@"C:\Mirage\Ralsalia.Desktop.DriverStoreUtil.exe ""C:\Program Files\Mirage\drivers.xml""", commandLine);
        }
    }
}
