// Test stand-in for the Windows Installer host (msiexec running the CA DLL that MakeSfxCA builds),
// which is not on this machine. Like that host, it hands the custom action a Session through the
// installer library's CustomActionProxy and its remoting delegate, and answers the MSI calls that
// Session.Log makes (create a record, set its text, process the message, close handles),
// keeping each logged line.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;

namespace Desktop.AdvanceCA.Tests
{
    static class MsiHost
    {
        const int MsiCreateRecord = 2, MsiProcessMessage = 0x16, MsiRecordSetString = 0x20;
        const int SessionHandle = 1;
        const int VT_I4 = 3;

        static readonly Assembly Library = typeof(Session).Assembly;
        static readonly Type InvokeType = Library.GetType("Microsoft.Deployment.WindowsInstaller.MsiRemoteInvoke");
        static readonly Delegate Invoke = AnswerAs(InvokeType);
        static readonly IntPtr InvokePtr = Marshal.GetFunctionPointerForDelegate(Invoke);
        static readonly int FieldSize = 2 * IntPtr.Size;
        static readonly IntPtr Response = Marshal.AllocHGlobal(4 * FieldSize);
        static readonly Dictionary<int, string> Records = new Dictionary<int, string>();
        static int lastHandle = SessionHandle;

        public static readonly List<string> Log = new List<string>();

        /// <summary>Runs a custom action by its entry point, as the installer does; returns its result code.</summary>
        public static int Run(string entryPoint)
        {
            var proxy = Library.GetType("Microsoft.Deployment.WindowsInstaller.CustomActionProxy");
            return (int)proxy.GetMethod("InvokeCustomAction", BindingFlags.Public | BindingFlags.Static)
                .Invoke(null, new object[] { SessionHandle, entryPoint, InvokePtr });
        }

        /// <summary>A session joined to this host, made the way CustomActionProxy makes it.</summary>
        public static Session NewSession()
        {
            var remote = Library.GetType("Microsoft.Deployment.WindowsInstaller.RemotableNativeMethods");
            remote.GetProperty("RemotingDelegate", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Invoke);
            var handle = (int)remote.GetMethod("MakeRemoteHandle", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { SessionHandle });
            return (Session)Activator.CreateInstance(typeof(Session), BindingFlags.NonPublic | BindingFlags.Instance,
                null, new object[] { new IntPtr(handle), false }, null);
        }

        // The library's delegate type takes its own internal enum of function ids; Answer takes its number.
        static Delegate AnswerAs(Type delegateType)
        {
            var id = Expression.Parameter(delegateType.GetMethod("Invoke").GetParameters()[0].ParameterType);
            var request = Expression.Parameter(typeof(IntPtr));
            var response = Expression.Parameter(typeof(IntPtr).MakeByRefType());
            var answer = Expression.Call(typeof(MsiHost).GetMethod(nameof(Answer), BindingFlags.NonPublic | BindingFlags.Static),
                Expression.Convert(id, typeof(int)), request, response);
            return Expression.Lambda(delegateType, answer, id, request, response).Compile();
        }

        static int ReadInt(IntPtr request, int field) => Marshal.ReadInt32(request, field * FieldSize + IntPtr.Size);

        static void Answer(int functionId, IntPtr request, out IntPtr response)
        {
            var result = 0;
            switch (functionId)
            {
                case MsiCreateRecord:
                    result = ++lastHandle;
                    Records[result] = null;
                    break;
                case MsiRecordSetString:
                    if (ReadInt(request, 1) == 0)
                        Records[ReadInt(request, 0)] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(request, 2 * FieldSize + IntPtr.Size));
                    break;
                case MsiProcessMessage:
                    Log.Add(Records[ReadInt(request, 2)]);
                    result = 1;
                    break;
            }
            for (var field = 0; field < 4; field++)
            {
                Marshal.WriteInt32(Response, field * FieldSize, field == 0 ? VT_I4 : 1);
                Marshal.WriteIntPtr(Response, field * FieldSize + IntPtr.Size, field == 0 ? new IntPtr(result) : IntPtr.Zero);
            }
            response = Response;
        }
    }
}
