using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class ProgramListReportTests
    {
        private static AddRemoveProgram Program(string name, string version)
        {
            return new AddRemoveProgram { DisplayName = name, DisplayVersion = version, UpgradeCode = name.ToUpperInvariant() + "CODE" };
        }

        private static ProgramListReport Run(List<AddRemoveProgram> oldBase, List<AddRemoveProgram> newBase, List<AddRemoveProgram> cvd)
        {
            var report = new ProgramListReport(null, new BaseImage[0], new BaseImage[0], EnforceStatus.NotEnforced, "dry run", "admin", DateTime.UtcNow, ProgramListReportType.CVD, false);
            var oldLayer = new BaseImage { ID = 1, Name = "old" };
            var newLayer = new BaseImage { ID = 2, Name = "new" };
            new ProgramListReporter(report, new PvdId(7), "desk", oldLayer, new List<BaseImage>(), oldBase, new List<List<AddRemoveProgram>>(),
                                    newBase, new List<List<AddRemoveProgram>>(), cvd, newLayer, new List<BaseImage>(), EnforceStatus.NotEnforced).Run();
            return report;
        }

        [Fact]
        public void NewBaseLayerUpgradesWhatItManagedAndInstallsWhatTheDesktopLacks()
        {
            var report = Run(new List<AddRemoveProgram> { Program("Editor", "1.0") },
                             new List<AddRemoveProgram> { Program("Editor", "2.0"), Program("Viewer", "1.0") },
                             new List<AddRemoveProgram> { Program("Editor", "1.0") });

            var upgraded = report.UpgradedManagedPrograms.Single();
            Assert.Equal("2.0", upgraded.Key.DisplayVersion);
            Assert.Equal(ProgramListOperation.MajorUpgrade, upgraded.Value.MaxOperation);
            Assert.Equal("desk", upgraded.Value.Cvds.Single().Key);
            Assert.Equal("Viewer", report.InstalledManagedPrograms.Single().Key.DisplayName);
            Assert.Empty(report.UpgradedUserPrograms);
        }

        [Fact]
        public void DroppedProgramCountsAsManagedOnlyWhileTheDesktopKeepsTheImageVersion()
        {
            var report = Run(new List<AddRemoveProgram> { Program("Editor", "1.0"), Program("Player", "3.0") },
                             new List<AddRemoveProgram>(),
                             new List<AddRemoveProgram> { Program("Editor", "1.0"), Program("Player", "3.5") });

            Assert.Equal("Editor", report.RemovedManagedPrograms.Single().Key.DisplayName);
            Assert.Equal("3.5", report.RemovedUserPrograms.Single().Key.DisplayVersion);
        }
    }
}
