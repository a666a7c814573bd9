using System.Collections.Generic;
using System.Threading;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Xunit;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    /// <summary>
    /// A world whose files are objects in memory. The first serialization signals that it started
    /// and then waits up to half a second for a second one to be written before it writes.
    /// </summary>
    public class ProfileWorld : T
    {
        public readonly Dictionary<string, object> Files = new Dictionary<string, object>();
        public readonly ManualResetEvent FirstWriteStarted = new ManualResetEvent(false);
        private readonly ManualResetEvent secondWriteDone = new ManualResetEvent(false);
        private int writes;

        public ProfileWorld() { SetWorld(this); }

        public override IPathLore GetPathLore()
        {
            return Mock.Of<IPathLore>(l => l.GetPath(SpecialPath.UserProfilesPath) == "profiles.xml");
        }

        public override IWin32FileSystem GetWin32FileSystem()
        {
            var fileSystem = new Mock<IWin32FileSystem>();
            fileSystem.Setup(f => f.MoveFile(It.IsAny<string>(), It.IsAny<string>()))
                .Callback<string, string>((from, to) => { lock (Files) { Files[to] = Files[from]; } });
            return fileSystem.Object;
        }

        public override void XmlSerializeObject<K>(K obj, string filePath)
        {
            var second = Interlocked.Increment(ref writes) > 1;
            if (!second)
            {
                FirstWriteStarted.Set();
                secondWriteDone.WaitOne(500);
            }
            lock (Files) { Files[filePath] = obj; }
            if (second)
            {
                secondWriteDone.Set();
            }
        }
    }

    [Collection("World")]
    public class UserDrawerTests
    {
        [Fact]
        public void TwoProfilesAddedAtOnceBothReachTheFile()
        {
            var world = new ProfileWorld();
            var drawer = new UserDrawer();
            var first = new Thread(() => drawer.AddUserProfile(new UserProfile { Sid = "S-1" }));
            first.Start();
            world.FirstWriteStarted.WaitOne();
            drawer.AddUserProfile(new UserProfile { Sid = "S-2" });
            first.Join();

            Assert.Equal(2, ((UserProfiles)world.Files["profiles.xml"]).Profiles.Length);
        }
    }
}
