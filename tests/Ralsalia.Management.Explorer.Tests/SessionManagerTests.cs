using System;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Management.Explorer.Sessions;
using Xunit;

namespace Ralsalia.Management.Explorer.Tests
{
    public class SessionManagerTests
    {
        [Fact]
        public void AnAdminSessionIdleForOverAnHourIsDroppedSoTheNextAccessIsAuditedAgain()
        {
            var now = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
            var clock = new Mock<ITimeService>();
            clock.Setup(c => c.UtcNow).Returns(() => now);
            var sessions = new SessionManager(clock.Object);
            var admin = new User("DOM\\admin", "S-1-5-21-1-2-3-500", true);

            Session first = sessions.FindOrCreateSession(admin);
            first.ActiveCvds.Add(new PvdId(7));
            now = now.AddMinutes(59);
            Assert.Same(first, sessions.FindOrCreateSession(admin));
            now = now.AddMinutes(61);
            Session later = sessions.FindOrCreateSession(admin);

            Assert.NotSame(first, later);
            Assert.Empty(later.ActiveCvds);
        }
    }
}
