/*
 * Builds three CSV reports of installed programs from the export database's container table:
 * containers per publisher, containers per program, and every program of every container with its
 * Cvd. Go makes two passes over the containers. The first pass fills a map from each program to a
 * ProgramRef that lists the containers it appears in, and it counts each publisher once per
 * container. The publisher CSV is written right after that pass, and the program CSV is then
 * written from the same map. The second pass reads the containers again for the per-Cvd CSV, and
 * GetContainerPrograms and CsvField serve all three reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Analysis;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    class InstalledPrograms : BaseReport
    {
        /// <summary>
        /// Collects one program with each container it was found in, and Containers.Count becomes
        /// the #Cvds column of the program report. A container that lists an equal program twice is
        /// added twice.
        /// </summary>
        private class ProgramRef
        {
            public AddRemoveProgram Program;
            public List<Container> Containers = new List<Container>();

            public ProgramRef(AddRemoveProgram program)
            {
                Program = program;
            }

            public void AddRef(Container container)
            {
                Containers.Add(container);
            }
        }

        public InstalledPrograms(string reportPath, ExportDb tables) :
            base(reportPath, tables)
        {
        }

        /// <summary>
        /// Returns an empty array when Characteristics, MachineInventory or AddRemovePrograms is
        /// null, so callers can loop without null checks and a container with no inventory adds no
        /// rows.
        /// </summary>
        private static AddRemoveProgram[] GetContainerPrograms(Container container)
        {
            if (container.Characteristics != null && container.Characteristics.MachineInventory != null &&
                container.Characteristics.MachineInventory.AddRemovePrograms != null)
            {
                return container.Characteristics.MachineInventory.AddRemovePrograms;
            }
            return new AddRemoveProgram[0];
        }

        /// <summary>
        /// A value holding a comma, a quote or a line break is quoted with its quotes doubled, so
        /// it stays one CSV field: Acme, Inc. is written as "Acme, Inc.".
        /// </summary>
        private static string CsvField(object value)
        {
            // Convert.ToString turns a null value into an empty string, so a missing field is
            // written as an empty cell.
            string text = Convert.ToString(value);
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        public override void Go()
        {
            // programs lives across all containers, so programs the dictionary treats as equal
            // share one ProgramRef. publishers maps each publisher name to the number of
            // containers that hold at least one program from it.
            Dictionary<AddRemoveProgram, ProgramRef> programs = new Dictionary<AddRemoveProgram, ProgramRef>();
            Dictionary<string, int> publishers = new Dictionary<string, int>();

            using (TextWriter csv = new StreamWriter(Path.Combine(reportPath, "InstalledPrograms_PublisherReport.csv")))
            {
                foreach (var container in exportDB.ContainerTable.Values)
                {
                    try
                    {
                        // Publishers for this container only, used as a set so that each publisher
                        // counts once per container. For example, a container with three programs
                        // from one publisher and one from another adds 1 to each.
                        Dictionary<string, int> containerPublisher = new Dictionary<string, int>();

                        foreach (var program in GetContainerPrograms(container))
                        {
                            ProgramRef pRef = null;
                            if (!programs.ContainsKey(program))
                            {
                                pRef = new ProgramRef(program);
                                programs.Add(program, pRef);
                            }
                            else
                            {
                                pRef = programs[program];
                            }

                            pRef.AddRef(container);

                            // A program with no publisher counts under an empty publisher name,
                            // as the dictionary takes no null key.
                            string programPublisher = program.Publisher ?? "";
                            if (!containerPublisher.ContainsKey(programPublisher))
                            {
                                containerPublisher[programPublisher] = 1;
                            }
                        }

                        // Merging happens after the program loop, so a container that throws
                        // partway keeps its earlier programs in the program report but adds
                        // nothing to the publisher counts.
                        foreach (string publisher in containerPublisher.Keys)
                        {
                            if (!publishers.ContainsKey(publisher))
                            {
                                publishers[publisher] = 0;
                            }
                            publishers[publisher]++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing container is reported on the console, not in the publisher
                        // CSV, and the loop goes on with the next container.
                        Console.WriteLine("Exception caught while handling container: {0}\nException: {1}\nStack: {2}",
                            container.MachineName, ex.Message, ex.StackTrace);
                    }
                }


                // Header columns for the publisher CSV, whose rows follow with publishers ordered
                // by container count, highest first.
                BaseReport.TableWriter table = new TableWriter(csv, new string[] { "Publisher", "#Cvds" });

                foreach (var publisher in publishers.OrderByDescending((KeyValuePair<string, int> publisher) => { return publisher.Value; }))
                {
                    csv.WriteLine("{0},{1}", CsvField(publisher.Key), publisher.Value);
                }
            }

            using (TextWriter csv = new StreamWriter(Path.Combine(reportPath, "InstalledPrograms_ProgramReport.csv")))
            {
                BaseReport.TableWriter table = new TableWriter(csv, new string[]{"ProgramName", "Version",
                "Installed Path", "Publisher", "Parent", "SystemComponent", "#Cvds"});

                // Programs are written most widespread first, ordered by the number of container
                // references collected in the first pass.
                foreach (var program in programs.OrderByDescending((KeyValuePair<AddRemoveProgram, ProgramRef> prog) => { return prog.Value.Containers.Count; }))
                {
                    csv.WriteLine("{0},{1},{2},{3},{4},{5},{6}",
                        CsvField(program.Key.DisplayName),
                        CsvField(program.Key.DisplayVersion),
                        CsvField(program.Key.InstallLocation),
                        CsvField(program.Key.Publisher),
                        CsvField(program.Key.ParentKeyName),
                        program.Key.SystemComponent,
                        program.Value.Containers.Count);
                }
            }

            using (TextWriter csv = new StreamWriter(Path.Combine(reportPath, "InstalledPrograms_CvdReport.csv")))
            {
                BaseReport.TableWriter table = new TableWriter(csv, new string[]{"CvdName", "CvdId", "ContainerName", "ProgramName", "Version", 
                "Installed Path", "Publisher", "Parent", "SystemComponent"});

                // Unlike the first pass, this loop has no try block, so an exception from a
                // container ends the report instead of skipping that container.
                foreach (var container in exportDB.ContainerTable.Values)
                {
                    foreach(var program in GetContainerPrograms(container))
                    {
                        // The Cvd name falls back to ?? when the container has no PvdId or
                        // PvdTable has no entry for it; otherwise it is that entry's UserName.
                        string cvdName = "??";
                        if (container.PvdId != null && exportDB.PvdTable.ContainsKey(container.PvdId))
                        {
                            cvdName = exportDB.PvdTable[container.PvdId].UserName;
                        }
                        csv.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                            CsvField(cvdName),
                            container.PvdId,
                            CsvField(container.MachineName),
                            CsvField(program.DisplayName),
                            CsvField(program.DisplayVersion),
                            CsvField(program.InstallLocation),
                            CsvField(program.Publisher),
                            CsvField(program.ParentKeyName),
                            program.SystemComponent);
                    }
                }
            }
        }
    }
}
