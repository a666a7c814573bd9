using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Management.Common;
using Ralsalia.Server.Tools.Analysis;
using Ralsalia.Server.Tools.Debug;
using Ralsalia.Server.Tools.LogAnalyzer;
using Ralsalia.Server.Tools.ManifestConversion;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis;
using Xunit;
using System.Text;
using System.Xml.Serialization;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Tools.ReportTemplateTools;
using Ralsalia.Server.Tools.Reports;
using ExportedDbParserTool = Ralsalia.Server.Tools.ExportedDbParser.ExportedDbParser;
using LogAnalyzerTool = Ralsalia.Server.Tools.LogAnalyzer.LogAnalyzer;
using AddToCollectionTool = Ralsalia.Server.Tools.AddToCollection.AddToCollection;
using ImportVolumeTool = Ralsalia.Server.Tools.ExportImportVolume.ImportVolume;
using LayerAssigmnentSchedulerTool = Ralsalia.Server.Tools.LayerAssigmnentScheduler.LayerAssigmnentScheduler;
using Ralsalia.Server.Tools.BandwidthLimitingSettingsExport;
using Ralsalia.Server.Tools.CommonServerSettingsExport;
using System.Reflection;
using Task = System.Threading.Tasks.Task;
using NHibernate;
using Configuration = NHibernate.Cfg.Configuration;
using Ralsalia.Agent.Tests;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Registration;
using Ralsalia.Server.Common.Tests;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Installation;
using Ralsalia.Common.Filter;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using DriverLibraryClonerTool = Ralsalia.Server.Tools.DriverLibraryCloner.DriverLibraryCloner;
using ExportLayersTool = Ralsalia.Server.Tools.ExportImportLayers.ExportLayers;
using ImportLayersTool = Ralsalia.Server.Tools.ExportImportLayers.ImportLayers;
using Process = System.Diagnostics.Process;

namespace Ralsalia.Server.Tools.Tests
{
    public class ToolsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ServerToolsTests-" + Guid.NewGuid().ToString("N"));

        public ToolsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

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

        [Fact]
        public void ExportedDbParserWritesEachTableOfTheExportToItsOwnCsv()
        {
            string export = Path.Combine(dir, "export.txt");
            File.WriteAllLines(export, new[]
            {
                "header before any table",
                "Table='Volume', ",
                "ID, Name, ",
                "1, Main, ",
                "Table='Pvd', ",
                "ID, VolumeId, ",
                "7, 1, ",
            });
            string destination = Path.Combine(dir, "out");
            Directory.CreateDirectory(destination);

            ExportedDbParserTool.Main(new[] { export, destination });

            Assert.Equal(new[] { "ID, Name, ", "1, Main, " }, File.ReadAllLines(destination + "\\Volume.csv"));
            Assert.Equal(new[] { "ID, VolumeId, ", "7, 1, " }, File.ReadAllLines(destination + "\\Pvd.csv"));
        }

        [Fact]
        public void LogAnalyzerCountsMatchingLinesExceptDroppedAndSilentOnes()
        {
            string rules = Path.Combine(dir, "rules.csv");
            File.WriteAllLines(rules, new[]
            {
                "# pattern, area, description, notes, silent",
                "known harmless,DROP,",
                "ERROR,Server,An error,,",
                "WARN,Server,A warning,,-silent",
            });
            File.WriteAllLines(Path.Combine(dir, "server.log"), new[]
            {
                "2020-01-01 ERROR upload failed",
                "2020-01-01 ERROR known harmless",
                "2020-01-01 WARN slow disk",
                "2020-01-01 INFO all good",
                "2020-01-01 ERROR download failed",
            });
            var output = new StringWriter();

            int issues = LogAnalyzerTool.AnalyzeLogs(rules, Path.Combine(dir, "*.log"), output, false);

            Assert.Equal(2, issues);
            Assert.Contains("A warning: 1", output.ToString());
            Assert.Contains("An error: 2", output.ToString());
        }

        [Fact]
        public void SimpleDeserializePrintsEachParameterOfTheData()
        {
            string data = SimpleSerializer.EncodeParameters(new Dictionary<string, object> { { "cvd", "12" }, { "note", "" } });

            string output = Output(() => SimpleDeserialize.Main(new[] { data }));

            Assert.Contains("Paramter-key:   'cvd'", output);
            Assert.Contains("Paramter-value: '12'", output);
            Assert.Contains("Paramter-value: <empty-string>", output);
        }

        [Fact]
        public void CreateUniqueDataSignatureSetWritesEachSignatureOnce()
        {
            var calc = new SignatureCalc();
            Signature a = calc.CalculateSignature("a");
            Signature b = calc.CalculateSignature("b");
            File.WriteAllLines(Path.Combine(dir, "1.sig"), new[] { "file1 " + a, "file2 " + b });
            File.WriteAllLines(Path.Combine(dir, "2.sig"), new[] { "file3 " + a });
            string result = Path.Combine(dir, "result.txt");

            CreateUniqueDataSignatureSet.Main(new[] { dir, "*.sig", result });

            var expected = new[] { a, b, calc.CalculateSignature("") }.Select(s => s.ToString()).OrderBy(s => s);
            Assert.Equal(expected, File.ReadAllLines(result).OrderBy(s => s));
        }

        [Fact]
        public void CsvParserPrintsTheChosenColumnsInTheirOrderWithCellsReplaced()
        {
            string csv = Path.Combine(dir, "table.csv");
            File.WriteAllLines(csv, new[] { "Name,Size,Owner", "a,10,bob", "b,20,alice" });

            string output = Output(() => CsvParser.Main(new[] { "-col", "Owner,Name", "-replace", "^bob$,robert", csv }));

            Assert.Equal(new[] { "Owner,Name,", "robert,a,", "alice,b," }, output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void PerfmonAnalysisPrintsTheSamplesInsideTheTimeWindow()
        {
            string log = Path.Combine(dir, "perfmon.csv");
            File.WriteAllLines(log, new[]
            {
                "\"(PDH-CSV 4.0) (UTC)(0)\",\"\\\\SRV\\Processor\",\"\\\\SRV\\Memory\"",
                "\"01/02/2020 10:00:00.000\",\"5.5\",\"1000\"",
                "\"01/02/2020 11:00:00.000\",\"7.5\",\"\"",
                "\"01/02/2020 12:00:00.000\",\"9.5\",\"800\"",
            });

            string output = Output(() => PerfmonAnalysis.Main(new[] { "-startTime", "1/2/20 10:30:00", "-endTime", "1/2/20 12:00:00", log }));

            var lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Time,", lines[0]);
            Assert.Equal("01/02/2020 11:00:00.000,7.5, ,", lines[1]);
            Assert.Equal("01/02/2020 12:00:00.000,9.5,800,", lines[2]);
        }

        // An export of one CVD whose data transaction holds a steady-state upload (72) and a streaming restore (73).
        private static ExportDb ParseExport()
        {
            const string time = "01/02/2020 10:00:00";
            const string transactionColumns = "ID, PvdId, PvdName, ActualTransferSize, EndTime, PostDedupDataSize, PostDedupFileCount, PreLzTransferSize, StartTime, TrnStatus, TotalDataSize, TotalFileCount, TrnType, ";
            return ExportDb.Parse(new StringReader(string.Join(Environment.NewLine, new[]
            {
                "Table='ShortEventCodes', ", "ID, Value, ", "1, Started, ", "",
                "Table='LongEventCodes', ", "ID, Value, ", "1, Upload started, ", "",
                "Table='Volume', ", "ID, Name, ", "3, Main, ", "",
                "Table='Pvd', ",
                "ID, PvdFileCount, PvdByteCount, OsVersion, VolumeId, ActualBaseImageId, Laptop, UploadCounter, LastUploadTime, Reference, PendingRemoval, ",
                "7, 100, 2000, 1, 3, 4, True, 2, " + time + ", False, False, ", "",
                "Table='Transactions', ", transactionColumns + "BaseImageId, ",
                "70, 7, pc7, 10, " + time + ", 20, 2, 30, " + time + ", 0, 40, 4, 5, , ", "",
                "Table='DataTransaction', ", transactionColumns + "ReflectorActualTransferSize, BaseImageId, ",
                "71, 7, pc7, 10, " + time + ", 20, 2, 30, " + time + ", 0, 40, 4, 5, 0, 4, ", "",
                "Table='SubTransaction', ", transactionColumns + "TransactionId, BaseImageId, ",
                "72, 7, pc7, 3000000000, " + time + ", 20, 2, 30, " + time + ", 0, 40, 4, 5, 71, 4, ",
                "73, 7, pc7, 1000000000, " + time + ", 20, 2, 30, " + time + ", 0, 40, 4, 4, 71, 4, ", "",
                "Table='BaseImage', ", "ID, Name, ByteCount, FileCount, ", "4, Win10, 500, 50, ", "",
                "Table='ContainerObjects', ", "ID, Characteristics, ", "9, , ", "",
                "Table='Container', ",
                "ID, PvdId, MachineName, UserName, Obsolete, PendingState, Rejected, ProductVersion, ContainerObjectsId, UploadTotalByteCount, UploadTotalByteDone, UploadTotalCount, UploadTotalDone, DownloadTotalByteCount, DownloadTotalByteDone, DownloadTotalCount, DownloadTotalDone, ",
                "11, 7, OLD-PC, olduser, True, NotPending, False, 5.0, 9, 0, 0, 0, 0, 0, 0, 0, 0, ",
                "12, 7, NEW-PC, bob, False, NotPending, False, 5.0, 9, 0, 0, 0, 0, 0, 0, 0, 0, ",
            })), true);

        }

        [Fact]
        public void ExportDbJoinsTheTablesOfAnExport()
        {
            ExportDb db = ParseExport();

            PvdEx pvd = db.PvdTable[new PvdId(7)];
            Assert.Equal("NEW-PC", pvd.MachineName);
            Assert.Equal("Main", pvd.Volume.Name);
            Assert.Equal("Win10", pvd.ActualBaseImage.Name);
            SubTransactionEx sub = db.SubTransactionTable[72];
            Assert.Same(db.DataTransactionTable[71], sub.Transaction);
            Assert.Same(sub, db.DataTransactionTable[71].Subtransactions.First());
            Assert.Same(pvd, sub.Pvd);
            Assert.Equal(4, db.TransactionTable[new TransactionId(70)].TotalFileCount);
            Assert.Equal("Upload started", db.LongEventCodes[1]);
        }

        [Fact]
        public void ActivitySummaryCountsSteadyStateAsUploadAndRestoresAsDownload()
        {
            new Reports.Transactions.ActivitySummary(dir, ParseExport()).Go();

            string[] all = File.ReadAllLines(Path.Combine(dir, "ActivitySummary.csv")).First(l => l.StartsWith("All, ")).Split(',');
            // Type, ActiveDays, Active users, spacer, transactions, transferred, upload, download (GB)
            Assert.Equal(new[] { "2", "4.00", "3.00", "1.00" }, all.Skip(4).Take(4).Select(c => c.Trim()));
        }

        [Fact]
        public void InstalledProgramsCountsEveryPublisherOfAContainerAlsoWhenAProgramHasNone()
        {
            ExportDb db = ParseExport();
            db.ContainerTable.Values.Single(c => c.MachineName == "NEW-PC").Characteristics = new ContainerCharacteristics
            {
                MachineInventory = new MachineInventory { AddRemovePrograms = new[]
                {
                    new AddRemoveProgram { DisplayName = "Tool", DisplayVersion = "1.0" },
                    new AddRemoveProgram { DisplayName = "Editor", DisplayVersion = "2.0", Publisher = "Acme" },
                } }
            };

            new Reports.Transactions.InstalledPrograms(dir, db).Go();

            // Publisher, #Cvds: the program without a publisher counts under an empty name.
            string[] rows = File.ReadAllLines(Path.Combine(dir, "InstalledPrograms_PublisherReport.csv"));
            Assert.Equal(new[] { "Publisher,#Cvds,", "|1", "Acme|1" }, rows.Take(1).Concat(rows.Skip(1).Select(r => string.Join("|", r.Split(',').Select(c => c.Trim())))));
        }

        [Fact]
        public void InstalledProgramsKeepsANameWithACommaInItsOwnColumn()
        {
            ExportDb db = ParseExport();
            db.ContainerTable.Values.Single(c => c.MachineName == "NEW-PC").Characteristics = new ContainerCharacteristics
            {
                MachineInventory = new MachineInventory { AddRemovePrograms = new[]
                {
                    new AddRemoveProgram { DisplayName = "Office, Pro", DisplayVersion = "1.0", Publisher = "Acme \"Best\", Inc." },
                } }
            };

            new Reports.Transactions.InstalledPrograms(dir, db).Go();

            // CvdName, CvdId, ContainerName, ProgramName, Version, Installed Path, Publisher, Parent, SystemComponent
            string row = File.ReadAllLines(Path.Combine(dir, "InstalledPrograms_CvdReport.csv"))[1];
            Assert.Equal(new[] { "olduser", "7", "NEW-PC", "Office, Pro", "1.0", "", "Acme \"Best\", Inc.", "", "0" }, Utils.ParseCsvLineItems(row));
        }

        [Fact]
        public void AddToCollectionCreatesTheCollectionAndAddsTheListedCvdsOnce()
        {
            string list = Path.Combine(dir, "cvds.csv");
            File.WriteAllLines(list, new[] { "# cvd name, note", "pc1, first", "", "pc2", "pc1, again" });
            using (var service = new ManagementService())
            {
                foreach (var name in new[] { "pc1", "pc2", "pc3" })
                {
                    service.Cvds.Add(new ManagementCvdInfo { Name = name, PvdId = new PvdId(service.Cvds.Count + 1) });
                }

                int result = -1;
                Output(() => result = AddToCollectionTool.Main(new[] { "localhost", "migrated", list }));

                Assert.Equal(0, result);
                CollectionInfo collection = service.Collections.Single();
                Assert.Equal("migrated", collection.Name);
                Assert.Equal(new long[] { 1, 2 }, service.CollectionCvds[collection.CollectionId.Id]);
            }
        }

        [Fact]
        public void AddToCollectionWithAnUnknownCvdFailsAndCreatesNoCollection()
        {
            string list = Path.Combine(dir, "cvds.csv");
            File.WriteAllLines(list, new[] { "pc1", "pc9" });
            using (var service = new ManagementService())
            {
                service.Cvds.Add(new ManagementCvdInfo { Name = "pc1", PvdId = new PvdId(1) });

                int result = 0;
                Output(() => result = AddToCollectionTool.Main(new[] { "localhost", "migrated", list }));

                Assert.Equal(-1, result);
                Assert.Empty(service.Collections);
            }
        }

        [Fact]
        public void AddToCollectionLooksTheNamesUpAmongTheCvdsWithNoArchiveDate()
        {
            string list = Path.Combine(dir, "cvds.csv");
            File.WriteAllLines(list, new[] { "pc1" });
            using (var service = new ManagementService())
            {
                service.Cvds.Add(new ManagementCvdInfo { Name = "pc1", PvdId = new PvdId(1) });

                Output(() => AddToCollectionTool.Main(new[] { "localhost", "migrated", list }));

                FilterDescription archive = service.CvdFilters.Single().FilterDescriptions.Single();
                Assert.Equal((int)ElementProperties.CVD_ARCHIVE_DATE, archive.Field);
                Assert.Equal(QueryFilterOperator.Eq, archive.Operator);
                Assert.Null(archive.Value);
            }
        }

        [Fact]
        public void MassCvdDeleteRemovesTheListedLiveCvdsAndLogsArchivedAndUnknownOnes()
        {
            string input = Path.Combine(dir, "cvds.txt");
            string errors = Path.Combine(dir, "errors.txt");
            File.WriteAllLines(input, new[] { "1", "2", "3", "4" });
            using (var service = new ManagementService())
            {
                service.Cvds.Add(new ManagementCvdInfo { Name = "pc1", PvdId = new PvdId(1) });
                service.Cvds.Add(new ManagementCvdInfo { Name = "pc2", PvdId = new PvdId(2) });
                service.ArchivedCvds.Add(new ManagementCvdInfo { Name = "pc2", PvdId = new PvdId(2) });

                int result = -1;
                Output(() => result = ToolsEntryPoint.Main(new[] { "masscvdcommand", "-serveraddress", "localhost", "-commandtype", "DeleteCVD",
                    "-concurrentcvd", "3", "-inputfile", input, "-errorfile", errors, "-commandinterval", "0" }));

                Assert.Equal(0, result);
                Assert.Equal(new long[] { 1 }, service.RemovedCvds);
                string log = File.ReadAllText(errors);
                Assert.Contains("2 is an archive CVD", log);
                Assert.Contains("Cannot find CVD 3", log);
                Assert.Equal(new[] { "4" }, File.ReadAllLines(input));
            }
        }

        [Fact]
        public void MassWin7MigrationMigratesEachCvdToTheLayersOfItsRowAndAddsItToACollection()
        {
            string input = Path.Combine(dir, "migration.csv");
            string output = Path.Combine(dir, "results.csv");
            File.WriteAllLines(input, new[] { "# machine, new name, layer, version, domain, OU, app layers", "pc1,,4,1.0,corp,none,3 1.0; 2 1.0" });
            using (var service = new ManagementService())
            {
                service.Cvds.Add(new ManagementCvdInfo { Name = "pc1", PvdId = new PvdId(1) });
                service.Layers.Add(new BaseImageInfo { BiIdentifier = new ImageIdentifier(4, new ImageVersion(1, 0)) });
                service.ConfigParams = new Dictionary<string, string> { { "jdau", "joiner" }, { "jdap", "secret" } };

                int result = -1;
                Output(() => result = ToolsEntryPoint.Main(new[] { "MassWin7Migration", "-inputCsv", input, "-outputCsv", output,
                    "-serverAddress", "localhost" }));

                Assert.Equal(0, result);
                Assert.Equal(new[] { "1 / 4 1.0 / 2 1.0,3 1.0 / True" }, service.Migrations);
                Assert.Equal(new long[] { 1 }, service.CollectionCvds.Values.Single());
                Assert.EndsWith(",41", File.ReadAllLines(output)[1]);
            }
        }

        [Fact]
        public void ImportVolumeAddsTheCvdsOfEveryPageToTheCollection()
        {
            using (var service = new ManagementService())
            {
                // One CVD more than the 200 of a page.
                for (int id = 1; id <= 201; id++)
                {
                    service.Cvds.Add(new ManagementCvdInfo { Name = "pc" + id, PvdId = new PvdId(id) });
                }

                int result = -1;
                Task run = Task.Run(() => Output(() => result = ImportVolumeTool.Main(new[] { "-serverAddress", "localhost",
                    "-sourceVolumePath", @"\\store\cvds", "-sourceVolumeName", "old", "-collectionName", "imported", "-uploadPolicy", "1", "1.0" })));

                Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "ImportVolume did not end");
                Assert.Equal(0, result);
                Assert.Equal(Enumerable.Range(1, 201).Select(id => (long)id), service.CollectionCvds.Values.Single());
            }
        }

        [Fact]
        public void LayerAssigmnentSchedulerEndsOnceEveryCvdOfTheCollectionHasTheLayer()
        {
            using (var service = new ManagementService())
            {
                var layer = new ImageIdentifier(4, new ImageVersion(1, 0));
                service.Cvds.Add(new ManagementCvdInfo { Name = "pc1", PvdId = new PvdId(1), ActualBaseImageIdentifier = layer });
                service.Cvds.Add(new ManagementCvdInfo { Name = "pc2", PvdId = new PvdId(2), ActualBaseImageIdentifier = layer });
                service.AddCvdsToCollection(service.AddCollection("rollout", null, null), new[] { new PvdId(1), new PvdId(2) });

                int result = -1;
                Task run = Task.Run(() => Output(() => result = LayerAssigmnentSchedulerTool.Main(new[] { "-serverAddress", "localhost",
                    "-concurrentAssignments", "1", "-collection", "rollout", "-layerId", "4", "1.0", "-baseLayer" })));

                Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "LayerAssigmnentScheduler did not end");
                Assert.Equal(0, result);
            }
        }

        [Fact]
        public void ImportBandwidthLimitingSettingsMergesTheFileOverTheServersLimits()
        {
            Func<string, string, string, string> limit = (subnet, download, days) => string.Format(
                "<Limit SubnetMaskV4=\"{0}\" Site=\"\" DownloadLimit=\"{1}\" StartTime=\"08:00\" EndTime=\"17:00\" DaysOfWeek=\"{2}\" />",
                NetUtils.CreateSubnetMaskV4(subnet), download, days);
            string file = Path.Combine(dir, "bandwidth.xml");
            File.WriteAllText(file, "<BandwidthLimits>" + limit("10.1.0.0/16", "100", "Mon, Tue") + "</BandwidthLimits>");
            using (var service = new ManagementService())
            {
                service.BandwidthLimitingConfig = "<BandwidthLimits>" + limit("10.1.0.0/16", "5", "Sun") + limit("10.2.0.0/16", "7", "Sat") + "</BandwidthLimits>";

                Output(() => ImportBandwidthLimitingSettings.Main(new[] { "-mergeContent", "-settingsFile", file, "-MirageMgmtIp", "localhost", "propagateExcpetions" }));

                Assert.Equal(new[] { "10.1.0.0/16 100 Mon, Tue", "10.2.0.0/16 7 Sat" },
                    service.BandwidthLimits.Select(l => l.SubnetMaskV4 + " " + l.DownloadLimit + " " + l.DaysOfWeek));
            }
        }

        [Fact]
        public void ImportCommonServerConfigSetsTheFilesValuesExceptTheSkippedOnes()
        {
            string file = Path.Combine(dir, "config.xml");
            File.WriteAllText(file, "<Config><ConfigItem systemVersion=\"9\" serverDir=\"D:\\server\" uploadFileThreshold=\"5\" maxConnections=\"10\" /></Config>");
            using (var service = new ManagementService())
            {
                Output(() => ImportCommonServerConfig.Main(new[] { "-MirageMgmtIp", "localhost", "-inputXmlPath", file, "-OverwriteKeys", "serverDir", "-SkipKeys", "maxConnections", "propagateExcpetions" }));

                Assert.Equal(new[] { "serverDir=D:\\server", "uploadFileThreshold=5" }, service.ConfigParams.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
            }
        }

        [Fact]
        public void ExportCommonServerConfigWritesTheServersConfigThatTheImportReadsBack()
        {
            string folder = Path.Combine(dir, "export");
            using (var service = new ManagementService())
            {
                service.CommonServerConfig = "<Config><ConfigItem uploadFileThreshold=\"5\" /></Config>";

                Output(() => ExportCommonServerConfig.Main(new[] { "-outputFolder", folder, "-MirageMgmtIp", "localhost" }));
                string file = Directory.GetFiles(folder).Single();
                Output(() => ImportCommonServerConfig.Main(new[] { "-MirageMgmtIp", "localhost", "-inputXmlPath", file, "propagateExcpetions" }));

                Assert.Equal("5", service.ConfigParams["uploadFileThreshold"]);
            }
        }

        [Fact]
        public void ReportTemplateGeneratorWritesTheTemplateWithTheEncodedQueryAndAGuidOfIt()
        {
            string query = Path.Combine(dir, "query.sql");
            File.WriteAllText(query, "SELECT Name FROM Pvd");

            int result = ReportTemplateGenerator.Main(new[] { "-templateOutputPath", dir, "-queryFilePath", query, "-reportName", "pvds", "-reportDescription", "all pvds" });

            Assert.Equal(0, result);
            var template = (ReportTemplate)new XmlSerializer(typeof(ReportTemplate)).Deserialize(new StringReader(File.ReadAllText(dir + "\\pvds.xml")));
            Assert.Equal("all pvds", template.Description);
            Assert.Equal("SELECT Name FROM Pvd", Encoding.UTF8.GetString(Convert.FromBase64String(template.SqlQuery)));
            Assert.Equal(new ReportTemplateUtils().GetQueryUniqueGuid("SELECT Name FROM Pvd"), template.ReportGuid);
            Assert.NotEqual(new ReportTemplateUtils().GetQueryUniqueGuid("SELECT 1"), template.ReportGuid);
        }

        [Fact]
        public void ReportTemplateGeneratorWithoutAReportNamePrintsTheUsage()
        {
            string query = Path.Combine(dir, "query.sql");
            File.WriteAllText(query, "SELECT 1");
            int result = 0;

            string output = Output(() => result = ReportTemplateGenerator.Main(new[] { "-templateOutputPath", dir, "-queryFilePath", query }));

            Assert.Equal(-1, result);
            Assert.StartsWith("Usage: ReportTemplateGenerator", output);
        }

        [Fact]
        public void ExportLegacyReportWritesTheReportsOfTheTypeCreatedInTheDaysAsCsv()
        {
            string folder = Path.Combine(dir, "legacy");
            using (var service = new ManagementService())
            {
                Func<long, ReportType, string, ReportInfo> report = (id, type, created) =>
                    new ReportInfo { ReportId = new ReportId(id), Type = type, Name = "report" + id, Created = DateTime.Parse(created) };
                service.Reports.Add(report(1, ReportType.CEProgressReport, "2020-01-05 23:00"));
                service.Reports.Add(report(2, ReportType.DataProtectionReport, "2020-01-05 10:00"));
                service.Reports.Add(report(3, ReportType.CEProgressReport, "2019-12-31 10:00"));
                service.Reports.Add(report(4, ReportType.CEProgressReport, "2020-01-06 00:00"));

                string output = Output(() => ExportLegacyReport.Main(new[] { "localhost", "-o", folder, "-type", "1", "-from", "20200101", "-to", "20200105" }));

                Assert.Contains("1 successes, 0 failures", output);
                Assert.Equal("report1,Csv", File.ReadAllText(Directory.GetFiles(folder).Single()));
            }
        }

        [Fact]
        public void SslCheckFailsWhenNoCertificateOfTheSubjectAndIssuerIsInTheMachineStore()
        {
            int result = 0;
            string output = Output(() => result = ToolsEntryPoint.Main(new[] { "SslCheck", "CN=absent-" + Guid.NewGuid().ToString("N"), "CN=nobody" }));

            Assert.Equal(1, result);
            Assert.Contains("Failed to validate certificate", output);
        }

        /// <summary>
        /// An audited tool that fails ends the program with its own failure code, also when its
        /// result cannot be reported as a server event (no SQL Server here). The tool lowercases
        /// the file's path, so the file's path is lowercase.
        /// </summary>
        [Fact]
        public void ImportLayerGroupThatFailsEndsWithItsFailureCode()
        {
            string csv = Path.Combine(Path.GetTempPath(), "layergroups-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllLines(csv, new[] { "Name, Description", "office, office layers" });
            try
            {
                int result = 0;
                string output = Output(() => result = ToolsEntryPoint.Main(new[] { "ImportLayerGroup", "localhost", csv }));

                Assert.Equal(-1, result);
                Assert.Contains("Failed to import layer groups", output);
            }
            finally
            {
                File.Delete(csv);
            }
        }
    

        /// <summary>
        /// The tool turns a local path into a drive path, so the layers file lies in the current
        /// folder under a plain name.
        /// </summary>
        [Fact]
        public void ExportLayersOfALayerTheServerLacksEndsWithAFailureCode()
        {
            string csv = "exportlayers-" + Guid.NewGuid().ToString("N") + ".csv";
            File.WriteAllLines(csv, new[] { "#LayerId,LayerVersion", "5,1.0" });
            try
            {
                using (var service = new ManagementService())
                {
                    service.Layers.Add(new BaseImageInfo { BiIdentifier = new ImageIdentifier(4, new ImageVersion(1, 0)) });

                    int result = 0;
                    Output(() => result = ToolsEntryPoint.Main(new[] { "ExportLayers", "-serverAddress", "localhost", "-layersFile", csv,
                        "-outputPath", "out", "-tempVolumePath", Path.Combine(dir, "temp") }));

                    Assert.Equal(-1, result);
                }
            }
            finally
            {
                File.Delete(csv);
            }
        }

        /// <summary>
        /// The tool turns a local path into a drive path, so the layers file lies in the current
        /// folder under a plain name. The export waits a fixed minute before it adds its volume.
        /// </summary>
        [Fact]
        public void ExportLayersPutsTheDefaultVolumeConfigBackWhenTheServerRefusesItsVolume()
        {
            string csv = "exportlayers-" + Guid.NewGuid().ToString("N") + ".csv";
            File.WriteAllLines(csv, new[] { "#LayerId,LayerVersion", "4,1.0" });
            string original = XmlUtils.XmlSerializeObjectToString(SisVolumeConfig.GenerateDefaultVolumeConfig());
            try
            {
                using (var service = new ManagementService())
                {
                    service.Layers.Add(new BaseImageInfo { BiIdentifier = new ImageIdentifier(4, new ImageVersion(1, 0)) });
                    service.ConfigParams = new Dictionary<string, string> { { "newVolumeDefaultConfig", original } };

                    int result = 0;
                    Output(() => result = ToolsEntryPoint.Main(new[] { "ExportLayers", "-serverAddress", "localhost", "-layersFile", csv,
                        "-outputPath", "out", "-tempVolumePath", Path.Combine(dir, "temp") }));

                    Assert.Equal(-1, result);
                    Assert.Equal(original, service.ConfigParams["newVolumeDefaultConfig"]);
                }
            }
            finally
            {
                File.Delete(csv);
            }
        }

        /// <summary>
        /// The export's cleanup, on an export that holds only its server, folders and a compressor
        /// that fails (the tool runs 7za.exe from the current folder here). Without the exit code
        /// check the cleanup goes on to delete the folder, and under Mono stops there at the
        /// native file system's completion port.
        /// </summary>
        [Fact]
        public void ExportLayersKeepsTheExportedFolderWhenTheCompressorFails()
        {
            string volume = Path.Combine(dir, "TempMirageStorage");
            Directory.CreateDirectory(volume);
            File.WriteAllText(Path.Combine(volume, "layer.dat"), "layer");
            File.WriteAllText("7za.exe", "#!/bin/sh\nexit 2\n");
            Process.Start("chmod", "+x 7za.exe").WaitForExit();
            var export = (ExportLayersTool)FormatterServices.GetUninitializedObject(typeof(ExportLayersTool));
            foreach (var field in new[] { new[] { "serverAddress", "localhost" }, new[] { "tempVolumePath", volume }, new[] { "outputPath", "out" } })
            {
                typeof(ExportLayersTool).GetField(field[0], BindingFlags.NonPublic | BindingFlags.Instance).SetValue(export, field[1]);
            }
            try
            {
                using (new ManagementService())
                {
                    var e = Assert.Throws<TargetInvocationException>(() => Output(() =>
                        typeof(ExportLayersTool).GetMethod("ExportCleanup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(export, new object[] { 3 })));

                    Assert.Contains("compressor exit code 2", e.InnerException.Message);
                    Assert.True(File.Exists(Path.Combine(volume, "layer.dat")));
                }
            }
            finally
            {
                File.Delete("7za.exe");
            }
        }

        /// <summary>
        /// The import's extraction, on an import that holds only its archive, folder and an
        /// extractor that fails as on a corrupt archive (the tool runs 7za.exe from its own folder,
        /// the current folder here).
        /// </summary>
        [Fact]
        public void ImportLayersStopsWhenTheExtractorFails()
        {
            File.WriteAllText("7za.exe", "#!/bin/sh\nexit 2\n");
            Process.Start("chmod", "+x 7za.exe").WaitForExit();
            var import = (ImportLayersTool)FormatterServices.GetUninitializedObject(typeof(ImportLayersTool));
            foreach (var field in new[] { new[] { "layersFile", Path.Combine(dir, "layers.zip") }, new[] { "tempVolumePath", Path.Combine(dir, "temp") } })
            {
                typeof(ImportLayersTool).GetField(field[0], BindingFlags.NonPublic | BindingFlags.Instance).SetValue(import, field[1]);
            }
            try
            {
                var e = Assert.Throws<TargetInvocationException>(() => Output(() =>
                    typeof(ImportLayersTool).GetMethod("ExtractExportedVolume", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(import, null)));

                Assert.Contains("extractor exit code 2", e.InnerException.Message);
            }
            finally
            {
                File.Delete("7za.exe");
            }
        }

        /// <summary>
        /// The tool's unregister of a server from where it has read the local GUID (which it reads
        /// through the Windows file system; here a temporary folder holds it), on the server's
        /// storage over SQLite: the node is marked obsolete and its bandwidth allocations go.
        /// </summary>
        [Fact]
        public void UnregisteringAServerRemovesItsBandwidthAllocations()
        {
            Configuration configuration = SqliteDatabase.Configure("Data Source=" + Path.Combine(dir, "db.sqlite"));
            ISessionFactory factory = configuration.BuildSessionFactory();
            using (ISession session = factory.OpenSession())
            {
                SqliteDatabase.CreateTables(configuration, session);
            }
            FieldInfo processFactory = typeof(ServerStorageSessionFactoryProvider).GetField("sessionFactory", BindingFlags.NonPublic | BindingFlags.Static);
            object previous = processFactory.GetValue(null);
            processFactory.SetValue(null, factory);
            try
            {
                var database = new DatabaseOnlyEnvironment(new ServerStorage(ToolsCommonUtils.CreateWinEventLogger()));
                var operations = database.CommonStorageOperations;
                Guid guid = Guid.NewGuid();
                int[] servers = new[] { guid, Guid.NewGuid() }.Select(g => database.Storage.RunUpdate(s => (int)s.Save(new ServerNode { Guid = g.ToString() }))).ToArray();
                database.Storage.RunUpdate(s => operations.UpdateSubnetBandwidthLimits(s,
                    new List<SubnetBandwidthLimit> { new SubnetBandwidthLimit { Site = "HQ", UploadLimit = 1000, DownloadLimit = 400 } }));
                foreach (int server in servers)
                {
                    database.Storage.RunUpdate(s => operations.GetBandwidthAllocations(s, server));
                }

                using (var disk = new DiskFileSystem())
                {
                    var provider = new ServerNodeGuidProvider(disk) { StoredGuid = guid };
                    Output(() => typeof(ServerRegistration).GetMethod("UnregisterViaDb", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { provider, true }));
                }

                Assert.True(database.Storage.RunQuery(s => operations.GetObsoleteServerNodeByGuid(s, guid)) != null);
                Assert.Equal(new[] { servers[1], servers[1] }, database.Storage.RunQuery(s => operations.GetAllBandwidthAllocations(s)).Select(a => a.ServerId));
            }
            finally
            {
                processFactory.SetValue(null, previous);
            }
        }

        // The cloner's own file writing and reading, on a cloner that holds only its folder.
        private object CallDriverLibraryCloner(string method, params object[] args)
        {
            var cloner = FormatterServices.GetUninitializedObject(typeof(DriverLibraryClonerTool));
            typeof(DriverLibraryClonerTool).GetField("path", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cloner, dir);
            try
            {
                object result = typeof(DriverLibraryClonerTool).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cloner, args);
                return method == "ReadDriverLibraryProfile" ? typeof(DriverLibraryClonerTool).GetField("driverLibraryProfiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cloner) : result;
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        [Fact]
        public void DriverLibraryClonerImportReadsTheRulesAndFoldersTheExportWrote()
        {
            var root = new FolderInfo { FolderId = new FolderId(1), Name = "Dell" };
            var child = new FolderInfo { FolderId = new FolderId(2), Name = "E6400", Parent = new FolderId(1) };
            var profile = new ProfileInfo { ProfileId = new ProfileId(3), Name = "laptops", Description = "all laptops",
                Filter = FilterExpressions.And(new FilterDescription(ElementProperties.CONTAINER_OS_VERSION, QueryFilterOperator.Eq, "7")) };
            CallDriverLibraryCloner("Serialize", new List<FolderInfo> { root, child }, Path.Combine(dir, "folders.bin"));
            CallDriverLibraryCloner("Serialize", new List<KeyValuePair<ProfileInfo, IList<FolderInfo>>> { new KeyValuePair<ProfileInfo, IList<FolderInfo>>(profile, new[] { child }) }, Path.Combine(dir, "rules.bin"));

            var folders = (HashSet<FolderInfo>)CallDriverLibraryCloner("GetOldFolderHierarchy");
            var rules = (List<KeyValuePair<ProfileInfo, IList<FolderInfo>>>)CallDriverLibraryCloner("ReadDriverLibraryProfile");

            Assert.Equal(new[] { root, child }, folders);
            Assert.Equal(profile.ToString(), rules.Single().Key.ToString());
            Assert.Equal(profile.Filter, rules.Single().Key.Filter);
            Assert.Equal(new[] { child }, rules.Single().Value);
        }

        [Fact]
        public void DriverLibraryClonerImportRefusesAFileOfAnotherType()
        {
            using (var file = File.Create(Path.Combine(dir, "folders.bin")))
            {
                new BinaryFormatter().Serialize(file, new Hashtable { { "Dell", 1 } });
            }

            Assert.Throws<SerializationException>(() => CallDriverLibraryCloner("GetOldFolderHierarchy"));
        }
    }
}
