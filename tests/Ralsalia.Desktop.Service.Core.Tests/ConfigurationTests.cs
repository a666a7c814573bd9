using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;
using Xunit;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    /// <summary>
    /// A desktop world that holds the given container: null before the first policy arrives.
    /// </summary>
    public class ContainerWorld : T
    {
        private readonly IContainer container;

        public ContainerWorld(IContainer container)
        {
            this.container = container;
            SetWorld(this);
        }

        public override IContainer UnsafeGetContainer()
        {
            return container;
        }
    }

    [Collection("World")]
    public class ConfigurationTests
    {
        [Fact]
        public void ThePolicysSettingWinsOverTheServicesOwnConfigFileAndIsFoundIgnoringCase()
        {
            var policy = new DesktopPolicy { Configuration = new DesktopPolicyConfiguration
            {
                Config = new[] { new ConfigurationType { Name = "SERVERPORT", Value = "9000" } }
            } };
            new ContainerWorld(Mock.Of<IContainer>(c => c.Policy == policy));
            var configuration = new Configuration();

            Assert.Equal(9000, configuration.GetConfigInt("serverPort"));
            Assert.Null(configuration.GetConfigString("noSuchKey"));

            new ContainerWorld(null);
            Assert.Equal(8000, configuration.GetConfigInt("serverPort"));
        }
    }
}
