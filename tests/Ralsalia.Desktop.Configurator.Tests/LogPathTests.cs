using System;
using Xunit;

namespace Ralsalia.Desktop.Configurator.Tests
{
    public class LogPathTests
    {
        [Fact]
        public void TheTrayLogLiesInTheLogsFolderOfTheInstallation()
        {
            Assert.Equal(Utils.GetPathInMirageDir(@"logs\Ralsalia.Desktop.Notification.log"),
                         Utils.GetLogPathByType(LogType.Notification));
        }

        [Fact]
        public void AnUnknownLogHasNoPath()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Utils.GetLogPathByType(LogType.Unknown));
        }
    }
}
