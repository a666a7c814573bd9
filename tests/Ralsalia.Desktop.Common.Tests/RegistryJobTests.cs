using System.Linq;
using Ralsalia.Desktop.Service;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    [Collection("World")]
    public class RegistryJobTests
    {
        private const string Software = @"software";
        private readonly TestWorld world = new TestWorld();

        private MemoryKey Program(string path, string name, string version)
        {
            var key = world.Hklm.Add(Software + path);
            if (name != null)
            {
                key.With(NativeRegistryValue.FromString("DisplayName", name)).With(NativeRegistryValue.FromString("DisplayVersion", version));
            }
            return key;
        }

        [Fact]
        public void UpgradeCodeMapFindsTheCodeListingAProductIgnoringCase()
        {
            world.Hklm.Add(Software + @"\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\UPGRADE1")
                .With(NativeRegistryValue.FromString("ABC123", ""));
            var map = new UpgradeCodeMap(Software);
            Assert.Equal("UPGRADE1", map.GetUpgradeCode("abc123"));
            Assert.Null(map.GetUpgradeCode("DEF"));
            Assert.Null(new UpgradeCodeMap("missing").GetUpgradeCode("ABC123"));
        }

        [Fact]
        public void ProgramsAreCollectedFromEveryKeyAndMergedByNameAndVersion()
        {
            world.Hklm.Add(Software + @"\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\UPGRADE1")
                .With(NativeRegistryValue.FromString("87654321BA09FEDC2143658709BADCFE", ""));
            Program(@"\Microsoft\Windows\CurrentVersion\Uninstall\{12345678-90AB-CDEF-1234-567890ABCDEF}", "Editor", "2.0")
                .With(NativeRegistryValue.FromDword("SystemComponent", 1));
            Program(@"\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Editor32", "editor", "2.0");
            Program(@"\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Nameless", null, null);
            Program(@"\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\CD34\InstallProperties", "Viewer", "1.0")
                .With(NativeRegistryValue.FromDword("SystemComponent", 1));

            var programs = AddRemoveProgramMiner.CollectAddRemovePrograms(Software).OrderBy(p => p.DisplayName).ToArray();

            Assert.Equal(2, programs.Length);
            var editor = programs[0];
            Assert.Equal("87654321BA09FEDC2143658709BADCFE", editor.ProductId);
            Assert.Equal("UPGRADE1", editor.UpgradeCode);
            Assert.True(editor.IsWow6432);
            Assert.Equal(0, editor.SystemComponent);
            var viewer = programs[1];
            Assert.Equal("CD34", viewer.ProductId);
            Assert.False(viewer.IsWow6432);
            Assert.Equal(1, viewer.SystemComponent);
        }
    }

    [Collection("World")]
    public class ActiveDirectoryTests
    {
        private readonly TestWorld world = new TestWorld();

        [Fact]
        public void ComputerGroupsStartWithItsOUAndFollowNestedGroupsOnce()
        {
            world.Computer = "CN=PC1,OU=Sales,DC=corp";
            world.MemberOf["CN=PC1,OU=Sales,DC=corp"] = new[] {"CN=A", "CN=B"};
            world.MemberOf["CN=A"] = new[] {"CN=C", "CN=B"};
            world.MemberOf["CN=B"] = new string[0];
            world.MemberOf["CN=C"] = new[] {"CN=A"};

            Assert.Equal(new[] {"OU=Sales,DC=corp", "CN=A", "CN=B", "CN=C"}, ActiveDirectory.GetCurrentComputerGroups());
        }

        [Fact]
        public void AFailedLookupDropsOnlyItsBranch()
        {
            world.Computer = "PC1";
            world.MemberOf["PC1"] = new[] {"CN=A", "CN=Unreadable"};
            world.MemberOf["CN=A"] = new string[0];

            Assert.Equal(new[] {"CN=A", "CN=Unreadable"}, ActiveDirectory.GetCurrentComputerGroups());
        }
    }
}
