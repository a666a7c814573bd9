using Ralsalia.Desktop.Service;
using Xunit;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    /// <summary>
    /// A desktop world that holds no container yet (no policy), as the service is before its
    /// first policy arrives.
    /// </summary>
    public class NoContainerWorld : T
    {
        public NoContainerWorld()
        {
            SetWorld(this);
        }

        public override IContainer UnsafeGetContainer()
        {
            return null;
        }
    }

    [Collection("World")]
    public class ConfigurationTests
    {
        [Fact]
        public void WithoutAPolicyTheServiceReadsItsOwnConfigFile()
        {
            new NoContainerWorld();
            var configuration = new Configuration();

            Assert.Equal(8000, configuration.GetConfigInt("serverPort"));
            Assert.Null(configuration.GetConfigString("noSuchKey"));
        }
    }
}
