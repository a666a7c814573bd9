using System;
using System.Collections.Generic;
using Ralsalia.Agent;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Xunit;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    /// <summary>
    /// A world whose volatile configuration is empty and whose statistics take every state.
    /// </summary>
    public class MarqueeWorld : T, IVolatileConfiguration, IDesktopStatistics
    {
        public MarqueeWorld() { SetWorld(this); }
        public override IVolatileConfiguration GetVolatileConfiguration() { return this; }
        public override IDesktopStatistics GetDesktopStatistics() { return this; }
        public override DateTime UtcNow() { return DateTime.UtcNow; }

        public bool GetBoolValue(string key, bool defaultValue) { return defaultValue; }
        public long GetInt64Value(string key, long defaultValue) { return defaultValue; }
        public void SetInt64Value(string key, long value) { }
        public void UpdateState(DesktopState state, DesktopSupplementState supplementState) { }
        public void SetBoolValue(string key, bool value) { throw new NotImplementedException(); }
        public bool GetBoolValue(string key) { throw new NotImplementedException(); }
        public void SetInt32Value(string key, int value) { throw new NotImplementedException(); }
        public int GetInt32Value(string key) { throw new NotImplementedException(); }
        public int GetInt32Value(string key, int defaultValue) { throw new NotImplementedException(); }
        public void SetStringValue(string key, string value) { throw new NotImplementedException(); }
        public string GetStringValue(string key) { throw new NotImplementedException(); }
        public string GetStringValue(string key, string defaultValue) { throw new NotImplementedException(); }
        public void DeleteValue(string key) { throw new NotImplementedException(); }
        public void Dispose() { }
        public IEnumerable<SingleDesktopStatistic> GetSerializableStatistics() { throw new NotImplementedException(); }
        public void UpdateThrottleState(bool currentThrottleState) { throw new NotImplementedException(); }
        public void Shutdown() { throw new NotImplementedException(); }
    }

    [Collection("World")]
    public class MarqueeTests
    {
        [Fact]
        public void ApplyingARestoresDeltaClearsTheAgentsDownloadToken()
        {
            new MarqueeWorld();
            var marquee = new Marquee();
            var download = new ProgressToken(new PrivateProgressToken(3, 3000) { ByteCount = 1200 });
            marquee.Update(DesktopState.Restore, download);

            marquee.SetSupplementState(DesktopSupplementState.ApplyDelta);

            Assert.Equal(0UL, download.ByteCount);
            Assert.Equal(0UL, download.TotalBytes);
        }
    }
}
