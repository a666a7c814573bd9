using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Admin;
using Xunit;

namespace Ralsalia.Server.Cli.Tests
{
    public class CliTests
    {
        private static string Output(Action action)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        private static QueryPage<T> Page<T>(IEnumerable<T> elements, bool more)
        {
            return new QueryPage<T>(elements.ToList(), 0, 0, 0, more);
        }

        [Fact]
        public void StartRefusesMissingOrWrongArgumentsWithTheirExitCodes()
        {
            Assert.Equal((int)AdminCliShell.ErrorCodes.NoParameters, AdminCliShell.Main(new string[0]));
            Assert.Equal((int)AdminCliShell.ErrorCodes.InvalidNumberOfParameters, AdminCliShell.Main(new[] { "localhost", "-c" }));
            Assert.Equal((int)AdminCliShell.ErrorCodes.InvalidOptionSwitch, AdminCliShell.Main(new[] { "localhost", "-x", "help" }));
            Assert.Equal((int)AdminCliShell.ErrorCodes.UnableToResolveHost, AdminCliShell.Main(new[] { "no.such.host.invalid", "-C", "help" }));
        }

        [Fact]
        public void ACommandRunsOnlyWhenKnownAndGivenItsArgumentsWithQuotedTextAsOne()
        {
            var cli = Cli.Create(null);
            IList<string> received = null;
            Cli.Operations(cli)["addAppLayers"] = new OperationInfo(args => received = args, false, new[] { "cvdId", "layers" }, "");

            cli.ProcessCommand("addLayers 1 2");
            cli.ProcessCommand("addAppLayers 1");
            Assert.Null(received);

            cli.ProcessCommand("ADDAPPLAYERS 1 \"2 1.0 3 2.0\" true");
            Assert.Equal(new[] { "1", "2 1.0 3 2.0", "true" }, received);
        }

        [Fact]
        public void OnlyConnectionFaultsRerunACommandOnAFreshConnectionAtMostThreeTimes()
        {
            var cli = Cli.Create(null);
            var runs = 0;
            Cli.Operations(cli)["listCvds"] = new OperationInfo(args =>
            {
                runs++;
                throw new CommunicationObjectFaultedException("The communication object cannot be used for communication because it is in the Faulted state.");
            }, false, new string[0], "");
            Cli.Operations(cli)["getCvd"] = new OperationInfo(args =>
            {
                runs++;
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.GENERAL_ERROR, ServerEventMinorCode.NO_CVD));
            }, false, new string[0], "");

            cli.ProcessCommand("listCvds");
            Assert.Equal(3, runs);
            Assert.IsType<AdminApiProxy>(Cli.Api(cli));

            runs = 0;
            Assert.Throws<FaultException<ManagementServerFaultCode>>(() => cli.ProcessCommand("getCvd"));
            Assert.Equal(1, runs);
        }

        private static void Help(AdminCli cli, params string[] args)
        {
            Cli.Call(cli, typeof(AdminCli), "PrintHelp", args.ToList());
        }

        [Fact]
        public void HelpListsTheMatchingCommandsAndDeveloperOnesOnlyWhenAsked()
        {
            var cli = Cli.Create(null);
            Operation none = args => { };
            Cli.Operations(cli)["listCvds"] = new OperationInfo(none, false, new string[0], "list all defined CVDs");
            Cli.Operations(cli)["getCvd"] = new OperationInfo(none, false, new[] { "cvdId" }, new[] { "version" }, "get a CVD");
            Cli.Operations(cli)["getCvdHistory"] = new OperationInfo(none, true, new[] { "cvdId" }, "list CVD history");

            var all = Output(() => Help(cli));
            Assert.Contains("   getCvd <cvdId> [version] - get a CVD", all);
            Assert.Contains("listCvds", all);
            Assert.DoesNotContain("getCvdHistory", all);

            var prefix = Output(() => Help(cli, "get"));
            Assert.DoesNotContain("listCvds", prefix);
            Assert.Contains("getCvd", prefix);

            var suffix = Output(() => Help(cli, "suffix", "cvds"));
            Assert.Contains("listCvds", suffix);
            Assert.DoesNotContain("getCvd", suffix);

            Assert.Contains("getCvdHistory <cvdId>", Output(() => Help(cli, "dev")));
        }

        [Fact]
        public void SetConfigParamSendsTheKeyInItsDeclaredCaseAndPrintsTheServersWarnings()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var address = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var service = new ManagementService(address))
            {
                var cli = Cli.Create(new AdminApiProxy(address + "/RalsaliaAdmin"));

                var output = Output(() => Cli.Call(cli, typeof(AdminCli), "SetConfigParam", new List<string> { "UPLOADFILETHRESHOLD", "5" }));

                Assert.Equal("5", service.ConfigParams[ConfigParameter.UploadFileThreshould]);
                Assert.Contains("Applying 1 configuration/s, 1 warning/s generated:", output);
                Assert.Contains("range - too high", output);
            }
        }

        [Fact]
        public void AddPolicyObjectCreatesTheRestrictionOnTheServersRvmApi()
        {
            using (var service = new ManagementService("http://localhost:" + NetUtils.MgmtDefaultPort))
            {
                var connector = new RvmApiConnector("localhost");

                var created = connector.AddPolicyObject(new RvmRestriction { Name = "default restrictions" });
                connector.Shutdown();

                Assert.Equal("default restrictions", service.Restriction.Name);
                Assert.Equal(7, created.ID);
            }
        }

        [Fact]
        public void ForceUploadCollectionReadsEveryPageAndForcesOnlyDevicesPendingRestore()
        {
            var forced = new List<ContainerId>();
            var pagesAsked = 0;
            Func<long, int?, ManagementCvdInfo> cvd = (id, pending) => new ManagementCvdInfo { ContainerId = new ContainerId(id), DevicePending = pending };
            var api = new AdminApiStub()
                .Answer("NextCollections", a => Page(new[] { new CollectionInfo { CollectionId = new CollectionId(4) } }, false))
                .Answer("NextCollectionCvds", a => ++pagesAsked > 2 ? throw new InvalidOperationException("read past the last page")
                    : ((PageProperties)a[1]).PageIndex == 1
                    ? Page(new[] { cvd(1, (int)PendingState.PendingRestore), cvd(2, null) }, true)
                    : Page(new[] { cvd(3, (int)PendingState.PendingRestore) }, false))
                .Answer("ForceUpload", a => { forced.Add((ContainerId)a[0]); return null; });
            var cli = Cli.Create(api.Api);

            Cli.Call(cli, typeof(AdminCli), "ForceUploadCollection", new List<string> { "Finance" });

            Assert.Equal(new[] { 1L, 3L }, forced.Select(c => c.Id));
        }

        [Fact]
        public void ListCvdsAsksForCvdsWithNoArchiveDate()
        {
            PageProperties sent = null;
            var api = new AdminApiStub().Answer("NextPvds", a => { sent = (PageProperties)a[0]; return Page(new ManagementCvdInfo[0], false); });

            Output(() => Cli.Call(Cli.Create(api.Api), typeof(AdminCli), "ListCvds", new List<string>()));

            var archive = sent.Filter.FilterDescriptions.Single();
            Assert.Equal((int)ElementProperties.CVD_ARCHIVE_DATE, archive.Field);
            Assert.Equal(QueryFilterOperator.Eq, archive.Operator);
            Assert.Null(archive.Value);
        }

        [Fact]
        public void DriverProfilesTakeTheCollectionsCvdsInChunksOf999()
        {
            var profiles = new List<Tuple<string, FilterExpression>>();
            var api = new AdminApiStub()
                .Answer("NextProfiles", a => Page(new ProfileInfo[0], false))
                .Answer("NextCollections", a => Page(new[] { new CollectionInfo { CollectionId = new CollectionId(4) } }, false))
                .Answer("NextCollectionCvds", a => Page(Enumerable.Range(1, 2500).Select(i => new ManagementCvdInfo { ContainerId = new ContainerId(i) }), false))
                .Answer("ListAllFolders", a => new List<FolderInfo> { new FolderInfo { Name = "Dell", FolderId = new FolderId(8) } })
                .Answer("AddProfile", a => { profiles.Add(Tuple.Create((string)a[0], (FilterExpression)a[2])); return null; });
            var cli = Cli.Create(api.Api);

            Output(() => Cli.Call(cli, typeof(AdminCli), "AddDriverProfileByCollection", new List<string> { "drivers", "", "Finance", "Dell" }));

            Assert.Equal(new[] { "drivers-0", "drivers-1", "drivers-2" }, profiles.Select(p => p.Item1));
            Assert.Equal(new[] { 999, 999, 502 }, profiles.Select(p => ((object[])p.Item2.FilterDescriptions.Single().Value).Length));
            Assert.Equal(1000L, ((object[])profiles[1].Item2.FilterDescriptions[0].Value)[0]);
        }

        [Fact]
        public void AssigningADeviceReadsPolicyVersionBaseLayerAndAppLayersByPosition()
        {
            var calls = new List<object[]>();
            var api = new AdminApiStub().Answer("AssignContainerToNewCvd", a => { calls.Add(a); return null; });
            var cli = Cli.Create(api.Api);

            Cli.Call(cli, typeof(AdminCli), "AssignDeviceToNewCvd", new List<string> { "5", "7", "1.2", "3", "4.0", "9", "1.0" });
            Cli.Call(cli, typeof(AdminCli), "AssignDeviceToNewCvdManualVolume", new List<string> { "5", "11", "7", "1.2" });

            Assert.Equal(new PolicyIdentifier(7, ImageVersion.Parse("1.2")), calls[0][1]);
            Assert.Equal(new ImageIdentifier(3, ImageVersion.Parse("4.0")), calls[0][2]);
            Assert.Equal(new[] { new ImageIdentifier(9, ImageVersion.Parse("1.0")) }, (IList<ImageIdentifier>)calls[0][3]);
            Assert.Equal(-1, calls[0][4]);
            Assert.Equal(new PolicyIdentifier(7, ImageVersion.Parse("1.2")), calls[1][1]);
            Assert.Equal(ImageIdentifier.InvalidImageIdentifier, calls[1][2]);
            Assert.Equal(11, calls[1][4]);
        }

        [Fact]
        public void TestingLayerRulesTakesTheLayerAndItsVersionAsItsThirdArgument()
        {
            object[] call = null;
            var api = new AdminApiStub().Answer("TestBiRulesDraft", a => { call = a; return new TaskInfo(); });

            Output(() => Cli.Call(Cli.Create(api.Api), typeof(AdminCli), "TestBiRules", new List<string> { "4", "2", "3 1.0" }));

            Assert.Equal(2L, ((PvdId)call[1]).Id);
            Assert.Equal(new ImageIdentifier(3, ImageVersion.Parse("1.0")), call[2]);
        }

        [Fact]
        public void ArchivingACvdWithoutADeviceIsRefusedBeforeTheServerIsAsked()
        {
            var archived = false;
            var api = new AdminApiStub()
                .Answer("GetCvdInfo", a => new ManagementCvdInfo { PvdId = (PvdId)a[0] })
                .Answer("ArchiveCvd", a => { archived = true; return null; });
            var cli = Cli.Create(api.Api);

            var fault = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => Cli.Call(cli, typeof(AdminCli), "Archive", new List<string> { "3" }));
            Assert.Equal(ServerEventMinorCode.NO_DEVICE, fault.Detail.MinorCode);
            Assert.False(archived);
        }

        [Fact]
        public void AnUploadErrorTheStoredCharterNamesCountsAsSuccess()
        {
            var config = new StandaloneConfigEnvironmentProvider();
            var api = new AdminApiStub().Answer("SetConfigParams", a => { foreach (var p in (Dictionary<string, string>)a[0]) config.SetConfigString(p.Key, p.Value); return new List<ValidationProblem>(); });
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<DoNotFailUploadCharter><Rule errorCode=\"32\" path=\".pst\" /></DoNotFailUploadCharter>");
            Output(() => Cli.Call(Cli.Create(api.Api), typeof(AdminCli), "SetDoNotFailUploadRules", new List<string> { file }));
            File.Delete(file);
            var logic = new Ralsalia.Net.UploadPartialSuccessLogic();

            ConfigEnvironment.SetProvider(config);
            try
            {
                Assert.True(logic.ShouldBeCountedAsSuccess(32, @"C:\Users\jo\Mail.PST"));
                Assert.False(logic.ShouldBeCountedAsSuccess(5, @"C:\Users\jo\Mail.pst"));
                Assert.False(logic.ShouldBeCountedAsSuccess(32, @"C:\Users\jo\notes.txt"));
            }
            finally
            {
                ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
            }
            Assert.False(logic.ShouldBeCountedAsSuccess(32, @"C:\Users\jo\Mail.pst"));
        }
    }
}
