using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    public interface IRun
    {
        void Run(string[] log);
    }

    public class InterfaceShim : IRun
    {
        void IRun.Run(string[] log)
        {
            log[0] = "instance";
        }

        public static void Run(string[] log)
        {
            log[0] = "static";
        }
    }

    public class LegacyShim
    {
        public static void Run(string[] log)
        {
            log[0] = "legacy";
        }
    }

    public class DynamicCallTests
    {
        private static readonly string Assembly = typeof(DynamicCallTests).Assembly.Location;

        [Fact]
        public void CallPrefersTheInterfaceMethodOnANewInstance()
        {
            var log = new string[1];
            DynamicCall.Call(Assembly, typeof(InterfaceShim).FullName, "Run", new object[] {log});
            Assert.Equal("instance", log[0]);
        }

        [Fact]
        public void CallFallsBackToThePublicStaticMethod()
        {
            var log = new string[1];
            DynamicCall.Call(Assembly, typeof(LegacyShim).FullName, "Run", new object[] {log});
            Assert.Equal("legacy", log[0]);
        }

        [Fact]
        public void MissingClassOrMethodIsNotFound()
        {
            Assert.True(DynamicCall.HasMethod(Assembly, typeof(LegacyShim).FullName, "Run"));
            Assert.False(DynamicCall.HasMethod(Assembly, typeof(LegacyShim).FullName, "Stop"));
            Assert.False(DynamicCall.HasMethod(Assembly, "No.Such.Class", "Run"));
        }
    }
}
