using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using MSHelpServices;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Desktop.Shims.MshelpUtil.Tests
{
    /// <summary>
    /// The utility's own world (its real XML files) with the Help 2 registry played in memory.
    /// </summary>
    public class MshelpUtilTests : IDisposable
    {
        private readonly HelpWorld world = new HelpWorld();
        private readonly string path = Path.GetTempFileName();

        public MshelpUtilTests()
        {
            WorldHolder.SetWorld(world);
        }

        public void Dispose()
        {
            WorldHolder.SetWorld(null);
            File.Delete(path);
        }

        private class HelpWorld : Real, IHxRegNamespaceList, IHxRegisterSession, IHxRegister
        {
            public readonly List<string[]> Namespaces = new List<string[]>();
            public readonly List<string> Calls = new List<string>();
            public bool FailRegistering;

            public override IHxRegNamespaceList GetMshelpNamespaceEnumerator() { return this; }
            public override IHxRegisterSession CreateRegisterSession() { Calls.Add("Session"); return this; }

            public IEnumerator GetEnumerator()
            {
                foreach (var space in Namespaces)
                {
                    yield return new Namespace(space);
                }
            }

            public void CreateTransaction(string bstrToken) { Calls.Add("Create"); }
            public void CommitTransaction() { Calls.Add("Commit"); }
            public void RevertTransaction() { Calls.Add("Revert"); }
            public object GetRegistrationObject(HxRegisterSession_InterfaceType interfaceType) { return this; }

            public void RegisterNamespace(string bstrNamespace, string bstrCollection, string bstrDescription)
            {
                if (FailRegistering)
                {
                    throw new COMException("refused");
                }
                Namespaces.Add(new[] { bstrNamespace, bstrCollection, bstrDescription });
                Calls.Add("Register " + bstrNamespace);
            }

            private class Namespace : IHxRegNamespace
            {
                private readonly string[] values;
                public Namespace(string[] values) { this.values = values; }

                public object GetProperty(HxRegNamespacePropId propid)
                {
                    switch (propid)
                    {
                        case HxRegNamespacePropId.HxRegNamespaceName: return values[0];
                        case HxRegNamespacePropId.HxRegNamespaceCollection: return values[1];
                        default: return values[2];
                    }
                }
            }
        }

        [Fact]
        public void ExportedNamespacesRegisterBackWithTheirNameCollectionAndDescription()
        {
            world.Namespaces.Add(new[] { "MS.VSCC", @"c:\help\vscc.hxc", "Visual Studio help" });
            world.Namespaces.Add(new[] { "MS.NETFX", @"c:\help\netfx.hxc", ".NET help" });
            MshelpUtil.Export(path);

            var registration = Ralsalia.Common.XmlUtils.XmlDeserializeObject<MsHelp2Registration>(path);
            Assert.Equal("MS.NETFX", registration.Namespace[1].Name);
            Assert.Equal(@"c:\help\vscc.hxc", registration.Namespace[0].Collection);

            world.Namespaces.Clear();
            MshelpUtil.Register(path);
            Assert.Equal(new[] { "Session", "Create", "Register MS.VSCC", "Register MS.NETFX", "Commit" }, world.Calls);
            Assert.Equal(".NET help", world.Namespaces[1][2]);
        }

        [Fact]
        public void ARefusedRegistrationRevertsTheTransactionAndFails()
        {
            world.Namespaces.Add(new[] { "MS.VSCC", "c.hxc", "d" });
            MshelpUtil.Export(path);
            world.FailRegistering = true;

            Assert.Throws<COMException>(() => MshelpUtil.Register(path));
            Assert.Equal(new[] { "Session", "Create", "Revert" }, world.Calls);
        }

        [Fact]
        public void AnUnreadableFileFailsBeforeAnySessionIsOpened()
        {
            File.WriteAllText(path, "not xml");

            Assert.ThrowsAny<Exception>(() => MshelpUtil.Register(path));
            Assert.Empty(world.Calls);
        }

        [Fact]
        public void AFileWithoutNamespacesCommitsAnEmptyTransaction()
        {
            // Written without a Namespace element, the list reads back as null, not as empty.
            MshelpUtil.Export(path);

            MshelpUtil.Register(path);
            Assert.Equal(new[] { "Session", "Create", "Commit" }, world.Calls);
        }
    }
}
