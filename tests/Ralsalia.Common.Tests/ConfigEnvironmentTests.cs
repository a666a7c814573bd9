using System;
using System.IO;
using Ralsalia.Common.ConfigEnvironments;
using Xunit;

namespace Ralsalia.Common.Tests
{
    [Collection("ConfigEnvironment")]
    public class ConfigEnvironmentTests : IDisposable
    {
        private readonly StandaloneConfigEnvironmentProvider provider = new StandaloneConfigEnvironmentProvider();

        public ConfigEnvironmentTests()
        {
            ConfigEnvironment.SetProvider(provider);
        }

        public void Dispose()
        {
            ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
        }

        [Fact]
        public void TypedLookupParsesTheProvidersValueOrGivesTheDefaultWhenAbsent()
        {
            provider.SetConfigString("limit", "1234");
            provider.SetConfigString("on", " true ");
            Assert.Equal(1234, ConfigEnvironment.GetConfigNumericInt("limit", 5));
            Assert.Equal(1234L, ConfigEnvironment.GetConfigNumericLong("limit", 5));
            Assert.True(ConfigEnvironment.GetConfigBool("on", false));
            Assert.Equal(5, ConfigEnvironment.GetConfigNumericInt("missing", 5));
            Assert.Equal("d", ConfigEnvironment.GetConfigString("missing", "d"));
        }

        [Fact]
        public void UnparsableValueFallsBackToTheDefault()
        {
            provider.SetConfigString("limit", "1,234");
            provider.SetConfigString("negative", "-1");
            provider.SetConfigString("on", "yes");
            Assert.Equal(5, ConfigEnvironment.GetConfigNumericInt("limit", 5));
            Assert.Equal(7u, ConfigEnvironment.GetConfigNumericUint("negative", 7));
            Assert.False(ConfigEnvironment.GetConfigBool("on", false));
        }

        [Fact]
        public void StoredValueIsReadBackFromTheCustomFileAndARuntimeValueWins()
        {
            string exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Agent.local");
            try
            {
                var stored = new CustomizablePersistentConfigProvider(exe);
                stored.AddCustomConfig(exe);
                stored.SetConfigString("branchReflectorCacheDrive", "D");
                stored.StoreConfiguration();

                var reloaded = new CustomizableConfigProvider();
                Assert.False(reloaded.HasConfigString("branchReflectorCacheDrive"));
                reloaded.AddCustomConfig(exe);
                Assert.Equal("D", reloaded.GetConfigString("branchReflectorCacheDrive"));

                reloaded.SetConfigString("branchReflectorCacheDrive", "E");
                Assert.Equal("E", reloaded.GetConfigString("branchReflectorCacheDrive"));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(exe), true);
            }
        }

        [Fact]
        public void DecimalCommaInADoubleGivesTheDefaultNotTenTimesTheValue()
        {
            provider.SetConfigString("rate", "1,5");
            provider.SetConfigString("ratio", "0.25");
            Assert.Equal(2.0, ConfigEnvironment.GetConfigNumericDouble("rate", 2.0));
            Assert.Equal(0.25, ConfigEnvironment.GetConfigNumericDouble("ratio", 2.0));
        }
    }
}
