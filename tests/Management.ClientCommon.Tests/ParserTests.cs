using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Management.ClientCommon.Tests
{
    public class ParserTests
    {
        private class SameTime : ITimeZoneManager
        {
            public DateTime ConvertLocalTimeToUTC(DateTime localTime)
            {
                return localTime;
            }
        }

        [Fact]
        public void TheFactoryHandsOutTheParserBoundToAColumnAndNoneForAnUnboundOne()
        {
            Assert.IsType<AssignmentBiNameInputParser>(InputParserFactory.GetParser(ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME));
            Assert.IsType<RvmRestrictionInstanceCountInputParser>(InputParserFactory.GetParser(ElementProperties.RVM_RESTRICTION_NUM_VMS));
            Assert.Null(InputParserFactory.GetParser(ElementProperties.NULL));
        }

        [Fact]
        public void NumbersPercentagesAndVersionsParseOrGiveNull()
        {
            Assert.Equal(12, new TaskIdInputParser().Parse("12"));
            Assert.Null(new TaskIdInputParser().Parse("twelve"));
            Assert.Equal(new object[] { 50 }, new ServerCpuInputParser().Matches("50%").ToArray());
            var version = (ImageVersion)new BaseImageVersionInputParser().Parse("3.7.1");
            Assert.Equal(new[] { 3, 7 }, new[] { version.Major, version.Minor });
        }

        [Fact]
        public void ADateIsTakenAsUtcAndClampedToTheDatabaseRange()
        {
            ClientEnvironment.SetTimeZoneManager(new SameTime());
            var parser = new TaskStartTimeInputParser();
            Assert.Equal(new DateTime(2020, 5, 4), parser.Parse("2020-05-04"));
            Assert.Equal(new DateTime(1753, 1, 1, 12, 0, 0), parser.Parse("0001-01-01"));
            Assert.Null(parser.Parse("not a date"));
        }

        [Fact]
        public void BoolWordsParseWholeAndMatchByFragment()
        {
            var parser = new ServerSslInputParser();
            Assert.Equal(true, parser.Parse("True"));
            Assert.Null(parser.Parse("yes"));
            Assert.Equal(new object[] { true, false }, parser.Matches("e").ToArray());
            Assert.Equal(new object[] { false }, parser.Matches("fa").ToArray());
        }

        [Fact]
        public void DisplayEnumParsersMapTheShownTextToTheValue()
        {
            Assert.Equal((byte)TaskStatusCode.Running, new TaskStatusTypeInputParser().Parse(ManagementStrings.Running()));
            Assert.Equal(TimeUnit.Hours, new RvmRestrictionServerPollingUnitsInputParser().Parse(ManagementStrings.Hours()));
            Assert.Equal(true, new ContainerLaptopInputParser().Parse(ManagementStrings.Laptop()));
            Assert.Null(new TaskStatusTypeInputParser().Parse("no such status"));
            Assert.Null(new TaskStatusTypeInputParser().Matches("no such status"));
        }

        [Fact]
        public void ClientStatusesListStreamingAlsoWhileVerifyingAndLeaveOutTheBareFlagBits()
        {
            var parser = new ContainerClientStatusInputParser();
            var all = parser.Matches("").Cast<ContainerServiceStatusInfo>().ToList();

            var verifying = (ContainerServiceStatusInfo)parser.Parse(DesktopStateString.GetDesktopStateString(DesktopState.Streaming, true));
            Assert.Equal((int)DesktopState.Streaming, verifying.State);
            Assert.True(verifying.VerifyingDownload);
            Assert.Contains(all, s => s.State == (int)DesktopState.Idle && !s.VerifyingDownload);
            Assert.DoesNotContain(all, s => s.State == (int)DesktopState.Initializing || s.State == (int)DesktopState.Action);
        }

        [Fact]
        public void AnUnknownClientStatusParsesToNull()
        {
            Assert.Null(new ContainerClientStatusInputParser().Parse("no such status"));
        }
    }
}
