using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Drivers;
using Ralsalia.Server.Common.Filter;
using Xunit;
using static Ralsalia.Server.Common.Tests.QueryFilterTests;

namespace Ralsalia.Server.Common.Tests
{
    public class OsManipulationTests
    {
        [Fact]
        public void ProfileOsFilterReachesADeviceAboutToGetABaseImageOfThatOs()
        {
            using (var session = QueryTestDatabase.Open(Device("a", os: (int)OSVersion.Win7x64), Device("b", os: (int)OSVersion.Win10x64),
                Device("c", os: (int)OSVersion.Win7)))
            {
                var profileFilter = Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_OS_VERSION, QueryFilterOperator.Eq, (int)OSVersion.Win10x64));
                var device = new Container { OSVersion = (int)OSVersion.Win7x64 };
                var map = new OsManipulationMapUtil().GetUniversalOsManipulationMap(device, null, new BaseImage { OsVersion = (int)OSVersion.Win10x64 });

                Assert.Equal(new long[] { 1 }, Ids(session, FilterOsManipulationUpdater.UpdateFilter(map, profileFilter)));
                Assert.Equal(new long[] { 2 }, Ids(session, profileFilter));
                Assert.Empty(new OsManipulationMapUtil().GetUniversalOsManipulationMap(device, null, null));
            }
        }
    }
}
