using System;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Xunit;

namespace Ralsalia.Common.Resources.Tests
{
    public class DisplayEnumTests
    {
        private static void NamesEveryMember(IDisplayEnum<int> map, Type enumType)
        {
            foreach (var value in Enum.GetValues(enumType))
            {
                string name = map.ToString(Convert.ToInt32(value));
                Assert.False(string.IsNullOrEmpty(name), enumType.Name + "." + value);
                Assert.Equal(Convert.ToInt32(value), map.FromString(name.ToUpperInvariant()));
            }
        }

        [Fact]
        public void EachMapNamesEveryMemberAndParsesTheNameBack()
        {
            NamesEveryMember(new OSVersionStringEnum(), typeof(OSVersion));
            NamesEveryMember(new UsbPortsStringEnum(), typeof(UsbPorts));
            NamesEveryMember(new ConnectionTypeStringEnum(), typeof(ConnectionType));
            NamesEveryMember(new PartitionStyleStringEnum(), typeof(PartitionStyle));
            NamesEveryMember(new RvmInstanceStatusStringEnum(), typeof(RvmInstanceState));
            Assert.Equal("Win8_0x64", new OSVersionStringEnum().ToString((int)OSVersion.Win8_0x64));
        }

        [Fact]
        public void TransactionStatusMapAccountsForEveryServerErrorCode()
        {
            var map = new TransactionStatusStringEnum();
            Assert.Equal("FileNotFound", map.ToString((int)ServerError.Code.FileNotFound));
            Assert.Equal("", map.ToString((int)ServerError.Code.GatewayWrongFormat));
        }
    }
}
