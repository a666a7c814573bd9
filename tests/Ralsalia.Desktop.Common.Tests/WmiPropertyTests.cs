using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Ralsalia.Desktop.Tee;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    [Collection("World")]
    public class WmiPropertyTests
    {
        private readonly TestWorld world = new TestWorld();

        private class Instance : IWMIObject
        {
            private readonly Dictionary<string, object> values;
            public Instance(Dictionary<string, object> values) { this.values = values; }
            public object GetPropertyValue(string key) { return values[key]; }
            public void SetPropertyValue(string key, object value) { values[key] = value; }
            public ManagementBaseObject GetInner() { return null; }
            public void Dispose() { }
        }

        private class Fixer : IWMIFixer
        {
            public bool FixIfPossible(ManagementException exception) { return false; }
            public void NotifySuccessfulWMIQuery() { }
        }

        private static ICollection<IWMIObject> Instances(params Dictionary<string, object>[] values)
        {
            return values.Select(v => (IWMIObject) new Instance(v)).ToList();
        }

        private static string[] Flat(WMIProperty property)
        {
            return property.ToCharacteristics().Select(c => c.Name + "=" + c.Value).ToArray();
        }

        [Fact]
        public void InstancesAreFlattenedIntoNamedCharacteristics()
        {
            world.Fixer = new Fixer();
            string query = null;
            world.Wmi = q =>
            {
                query = q;
                return Instances(new Dictionary<string, object> {{"Name", "c:"}, {"Size", 10}}, new Dictionary<string, object> {{"Name", "d:"}, {"Size", null}});
            };
            Assert.Equal(new[] {"Disk[0].Name=c:", "Disk[0].Size=10", "Disk[1].Name=d:", "Disk[1].Size=*Missing Field"},
                Flat(new WMIProperty(null, "Disk", new[] {"Name", "Size"}, "where Local=1")));
            Assert.Equal("select * from Disk where Local=1", query);

            world.Wmi = q => Instances(new Dictionary<string, object> {{"Name", "bios"}});
            Assert.Equal(new[] {"Bios.Name=bios", "Bios.Serial=*Missing Field"}, Flat(new WMIProperty(null, "Bios", new[] {"Name", "Serial"})));

            world.Wmi = q => Instances();
            Assert.Equal(new[] {"Bios.Name=*No instances"}, Flat(new WMIProperty(null, "Bios", new[] {"Name"})));
        }

        [Fact]
        public void AFailedQueryBecomesAWmiQueryExceptionWithItsMessage()
        {
            world.Fixer = new Fixer();
            world.Wmi = q => { throw new InvalidOperationException("access denied"); };
            var error = Assert.Throws<WMIQueryException>(() => new WMIProperty(null, "Bios", new[] {"Name"}).ToCharacteristics());
            Assert.Equal("access denied", error.Message);
            Assert.Equal(EventCodes.MajorCode.FAILED_TO_QUERY_WMI, error.Major);
        }

        private class Adapter : IManagementObject
        {
            public object GetPropertyValue(string key) { return key == "DHCPEnabled" ? (object)true : null; }
            public object InvokeMethod(string methodName, object[] args) { return null; }
            public object InvokeMethod(string methodName, IWMIObject inParams, out IWMIObject outParams) { outParams = null; return null; }
            public IWMIObject GetMethodParameters(string methodName) { return null; }
            public void Dispose() { }
        }

        [Fact]
        public void AnAdapterWithoutAddressesOrGatewaysStillPrints()
        {
            var text = new WmiNicConfig(new Adapter()).ToString();
            Assert.Contains("Ips:   Subnets:  Gateway:  CostMetric:  Wins", text);
        }
    }
}
