using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    [Collection("World")]
    public class OsVersionInformationTests
    {
        private readonly TestWorld world = new TestWorld();

        private OSVersion Classify(string currentVersion, uint? major, uint? minor, string buildLab, bool embedded = false, bool pe = false)
        {
            world.Hklm.DeleteSubKey("sw");
            world.Hklm.DeleteSubKey("sys");
            var version = world.Hklm.Add(@"sw\Microsoft\Windows NT\CurrentVersion")
                .With(NativeRegistryValue.FromString("CurrentVersion", currentVersion))
                .With(NativeRegistryValue.FromString("BuildLabEx", buildLab));
            if (major.HasValue)
            {
                version.With(NativeRegistryValue.FromDword("CurrentMajorVersionNumber", major.Value))
                    .With(NativeRegistryValue.FromDword("CurrentMinorVersionNumber", minor.Value));
            }
            if (pe)
            {
                version.Add("WinPe").With(NativeRegistryValue.FromString("Version", "10.0"));
            }
            world.Hklm.Add(@"sys\Control\ProductOptions")
                .With(NativeRegistryValue.FromMultiString("ProductSuite", embedded ? new[] {"Terminal Server", "EmbeddedNT"} : new[] {"Terminal Server"}));
            return OsVersionInformation.GetSpecificOsVersion("sw", "sys");
        }

        [Fact]
        public void TheHiveVersionAndBitnessGiveTheOsVersion()
        {
            Assert.Equal(OSVersion.Win7x64, Classify("6.1", null, null, "7601.win7sp1_ldr.AMD64fre"));
            Assert.Equal(OSVersion.Win8_1, Classify("6.3", null, null, "9600.x86fre"));
            Assert.Equal(OSVersion.Vista, Classify("6.0", null, null, "6002.x86fre"));
            Assert.Equal(OSVersion.XP, Classify("5.1", null, null, "2600.x86fre"));
            Assert.Equal(OSVersion.Win10x64, Classify("6.3", 10, 0, "19041.amd64fre"));
            Assert.True(OsVersionInformation.IsWin8OrLaterHive("sw"));
        }

        [Fact]
        public void PeComesBeforeEmbeddedAndEmbeddedBeforeTheVersion()
        {
            Assert.Equal(OSVersion.Win7EmbeddedX64, Classify("6.1", null, null, "amd64", embedded: true));
            Assert.Equal(OSVersion.XpEmbedded, Classify("5.1", null, null, "x86", embedded: true));
            Assert.Equal(OSVersion.WinPe, Classify("6.1", null, null, "amd64", embedded: true, pe: true));
        }
    }

    [Collection("World")]
    public class PrivilegesTests
    {
        private readonly TestWorld world = new TestWorld();

        private class Wrapper : IWin32PrivilegeWrapper
        {
            public readonly List<string> Names = new List<string>();
            public Win32Defs.TOKEN_PRIVILEGES State;
            public bool Closed;
            public bool Fail;

            public IntPtr GetCurrentProcess() { return new IntPtr(1); }
            public void OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle) { tokenHandle = new IntPtr(2); }
            public void LookupPrivilegeValue(string systemName, string name, out Win32Defs.LUID luid)
            {
                Names.Add(name);
                luid = new Win32Defs.LUID {LowPart = (uint) Names.Count};
            }
            public void AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref Win32Defs.TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength)
            {
                if (Fail)
                {
                    throw new System.ComponentModel.Win32Exception(5);
                }
                State = newState;
            }
            public void CloseHandle(IntPtr handle) { Closed = handle == new IntPtr(2); }
            public void CoInitializeSecurity(IntPtr pSecDesc, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1, Win32Defs.RpcAuthnLevel authnLevel,
                Win32Defs.RpcImpLevel impLevel, IntPtr pAuthList, Win32Defs.EoAuthnCap capabilities, IntPtr pReserved3) { }
        }

        private Wrapper Adjust(Action adjust, Version os)
        {
            var wrapper = new Wrapper();
            world.PrivilegeWrapper = wrapper;
            world.Os = new OperatingSystem(PlatformID.Win32NT, os);
            adjust();
            Assert.True(wrapper.Closed);
            return wrapper;
        }

        [Fact]
        public void ShutdownAloneIsTheFirstAndOnlyPrivilege()
        {
            var wrapper = Adjust(Privileges.AdjustShutdownPrivileges, new Version(10, 0));
            Assert.Equal(1u, wrapper.State.PrivilegeCount);
            Assert.Equal(new[] {"SeShutdownPrivilege"}, wrapper.Names);
            Assert.Equal(Win32Defs.SE_PRIVILEGE_ENABLED, wrapper.State.ShutdownPrivilege.Attributes);
        }

        [Fact]
        public void XpGetsSixPrivilegesAndLaterSystemsEight()
        {
            Assert.Equal(6u, Adjust(Privileges.AdjustGodPrivileges, new Version(5, 1)).State.PrivilegeCount);
            var wrapper = Adjust(Privileges.AdjustGodPrivileges, new Version(6, 1));
            Assert.Equal(8u, wrapper.State.PrivilegeCount);
            Assert.Equal("SeLoadDriverPrivilege", wrapper.Names[7]);
            Assert.Equal(8u, wrapper.State.LoadDriverPrivilege.Luid.LowPart);
        }

        [Fact]
        public void TheTokenIsClosedWhenAdjustingFails()
        {
            var wrapper = new Wrapper {Fail = true};
            world.PrivilegeWrapper = wrapper;
            Assert.Throws<System.ComponentModel.Win32Exception>(() => Privileges.AdjustShutdownPrivileges());
            Assert.True(wrapper.Closed);
        }
    }

    [Collection("World")]
    public class RegistryToolsTests
    {
        private readonly TestWorld world = new TestWorld();

        [Fact]
        public void SubKeysAreCollectedDepthFirstBelowKeysThatDoNotMatch()
        {
            world.Hklm.Add(@"root\a\x_1");
            world.Hklm.Add(@"root\x_2\b");
            world.Hklm.Add(@"root\c");
            Assert.Equal(new[] {@"root\a\x_1", @"root\x_2"}, RegistryTools.CollectSubKeyNamesRecursively("root", path => path.EndsWith("_1") || path.EndsWith("_2")));
            Assert.Empty(RegistryTools.CollectSubKeyNamesRecursively("missing", path => true));
        }
    }
}
