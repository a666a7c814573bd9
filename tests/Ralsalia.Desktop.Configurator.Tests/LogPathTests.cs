using System;
using Xunit;

namespace Ralsalia.Desktop.Configurator.Tests
{
    public class LogPathTests
    {
        [Fact]
        public void AnUnknownLogHasNoPath()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Utils.GetLogPathByType(LogType.Unknown));
        }
    }
}
