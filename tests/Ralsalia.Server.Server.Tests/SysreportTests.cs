using Ralsalia.Agent.Tests;
using System;
using System.IO;
using System.Text.RegularExpressions;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class SysreportTests
    {
        [Fact]
        public void TheServerSysreportLandsOnTheShareAndLeavesTheVolume()
        {
            using (var volume = new DiskFileSystem())
            {
                string share = volume.Full("share");
                Directory.CreateDirectory(share);
                var mounter = new Mock<IVolumeMounter>();
                var defaultVolume = new Volume { Id = 1, Path = volume.Full("") };
                mounter.Setup(m => m.MountRawFileSystem(defaultVolume)).Returns(volume);
                string written = null;
                var runner = new Mock<IProcessRunner>();
                runner.Setup(r => r.Run(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<TimeSpan>())).Returns((string file, string args, TimeSpan timeout) =>
                {
                    var output = Regex.Match(args, "\"([^\"]*ServerSysreports)\" /name:(\\S+)");
                    written = Path.Combine(output.Groups[1].Value, output.Groups[2].Value + ".zip");
                    File.WriteAllText(written, "report");
                    return 0;
                });
                var info = new SysreportCollectionInfo(SysreportType.Full, SysreportDestinationType.Share, share, null, null);

                new ServerSysreportExcavator(mounter.Object, defaultVolume, runner.Object, new ServerSysreportExcavatorParameters(info)).Collect(false);

                Assert.Equal("report", File.ReadAllText(Path.Combine(share, Path.GetFileName(written))));
                Assert.False(File.Exists(written));
            }
        }
    }
}
