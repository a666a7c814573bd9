using Ralsalia.Common.Events;
using Ralsalia.Desktop.Common;
using Xunit;

namespace Ralsalia.Common.Resources.Tests
{
    public class EventCodeTests
    {
        [Fact]
        public void EventCodesTurnIntoTheNameOfTheirEnumMember()
        {
            Assert.Equal("SERVER_LOADED", EventCode.GetShortDescription((long)ServerEventMajorCode.SERVER_LOADED));
            Assert.Equal("VSS_FAILURE", EventCode.GetShortDescription((long)EventCodes.MajorCode.VSS_FAILURE));
            Assert.Equal("INVALID_CHARACTERISTICS", EventCode.GetLongDescription((long)ServerEventMinorCode.INVALID_CHARACTERISTICS));
            // DesktopMessageCode.FAILED_OPERATION_DUE_TO_LACK_OF_DISK_SPACE and AuditEventCodes.ASSIGN_DEVICE
            Assert.Equal("FAILED_OPERATION_DUE_TO_LACK_OF_DISK_SPACE", EventCode.GetDesktopMessage(10001));
            Assert.Equal("ASSIGN_DEVICE", EventCode.GetAuditEventMessage(30));
        }

        [Fact]
        public void UnknownCodeGivesNull()
        {
            Assert.Null(EventCode.GetShortDescription(123456789));
            Assert.Null(EventCode.GetDesktopMessage(-1));
        }
    }
}
