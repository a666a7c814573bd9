using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Tools.Debug;
using Ralsalia.Server.Tools.LogAnalyzer;
using Ralsalia.Server.Tools.ManifestConversion;
using Xunit;
using ExportedDbParserTool = Ralsalia.Server.Tools.ExportedDbParser.ExportedDbParser;
using LogAnalyzerTool = Ralsalia.Server.Tools.LogAnalyzer.LogAnalyzer;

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
    }
}
