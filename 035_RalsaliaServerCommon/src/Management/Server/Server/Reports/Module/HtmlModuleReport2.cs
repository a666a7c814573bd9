namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// Html Module report 2.
    /// </summary>
    public class HtmlModuleReport2
    {
        #region Nested types

        /// <summary>
        /// Report conflict.
        /// </summary>
        private class ReportConflict
        {
            /// <summary>
            /// Gets or sets the conflict type.
            /// </summary>
            public ModuleConflictType ConflictType { get; set; }

            /// <summary>
            /// Gets or sets the operation.
            /// </summary>
            public ModuleOperation Operation { get; set; }

            /// <summary>
            /// Gets or sets the name of the application.
            /// </summary>
            /// <value>The name of the application.</value>
            public string BiName { get; set; }

            /// <summary>
            /// Gets or sets the layer type.
            /// </summary>
            /// <value>The layer type.</value>
            public string LayerType { get; set; }

            /// <summary>
            /// Grouping relies on value equality over all four fields, so conflicts that differ
            /// only in their CVD program fall into one group.
            /// </summary>
            private bool Equals(ReportConflict other)
            {
                if (ReferenceEquals(null, other))
                {
                    return false;
                }

                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                return Equals(other.ConflictType, ConflictType) && Equals(other.Operation, Operation) && Equals(other.BiName, BiName) && Equals(other.LayerType, LayerType);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj))
                {
                    return false;
                }

                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                // An exact type check is used, so an instance of a derived type never equals a
                // ReportConflict.
                if (obj.GetType() != typeof(ReportConflict))
                {
                    return false;
                }

                return Equals((ReportConflict)obj);
            }

            /// <summary>
            /// The hash combines the same four fields that Equals compares. Any field added to
            /// Equals must be added here too, or equal keys could land in different buckets.
            /// </summary>
            public override int GetHashCode()
            {
                // Overflow from multiplying by 397 wraps instead of throwing.
                unchecked
                {
                    int result = ConflictType.GetHashCode();
                    result = (result * 397) ^ Operation.GetHashCode();
                    result = (result * 397) ^ (BiName != null ? BiName.GetHashCode() : 0);
                    result = (result * 397) ^ LayerType.GetHashCode();
                    return result;
                }
            }
        }

        /// <summary>
        /// Module conflict type string enum.
        /// </summary>
        private class ModuleConflictTypeStringEnum : DisplayEnum<ModuleConflictType>
        {
            /// <summary>
            /// These supply the localized text for the conflict type and operation shown in the
            /// first column.
            /// </summary>
            public ModuleConflictTypeStringEnum()
            {
                Add(ModuleConflictType.SameApplication, ManagementStrings.SameApplication());
                Add(ModuleConflictType.OSComponent, ManagementStrings.OSComponent());
                Add(ModuleConflictType.OSAndApplication, ManagementStrings.OSAndApplication());
                Add(ModuleConflictType.DifferentApplication, ManagementStrings.DifferentApplication());
                Add(ModuleConflictType.ApplicationAndOS, ManagementStrings.ApplicationAndOS());
            }
        }

        /// <summary>
        /// Module operation string enum.
        /// </summary>
        private class ModuleOperationStringEnum : DisplayEnum<ModuleOperation>
        {
            public ModuleOperationStringEnum()
            {
                Add(ModuleOperation.Changed, ManagementStrings.Changed());
                Add(ModuleOperation.Downgrade, ManagementStrings.Downgrade());
                Add(ModuleOperation.MajorDowngrade, ManagementStrings.MajorDowngrade());
                Add(ModuleOperation.MajorUpgrade, ManagementStrings.MajorUpgrade());
                Add(ModuleOperation.Remove, ManagementStrings.remove());
                Add(ModuleOperation.Unchanged, ManagementStrings.Unchanged());
                Add(ModuleOperation.Upgrade, ManagementStrings.Upgrade());
            }
        }

        /// <summary>
        /// Html formatting strings.
        /// </summary>
        private static class Html
        {
            #region Constants

            public const string PageHeader = @"<html><head>";

            /// <summary>
            /// This template is formatted twice. CreateBody puts the header text into {0} and turns
            /// {{0}} into {0}; Build then fills {0} with the report name and {1} to {5} with the
            /// header values. A literal brace here would need to be written four times.
            /// </summary>
            public const string StartBody =
                @"
</head>
<body onload='flipUpgrades();'>
<p><div class='reportheader'>Layer Update Dry-Run Module Report: {{0}}</div>
<div class='plaintext'>
 {0}
 <b>Description: </b> 

This reports includes a list of application conflicts between the selected Layers and CVDs. 
Conflict type and expected outcome (e.g. major downgrade) is indicated in the “Conflict Type” column. 
For each layer application which may encounter conflicts, the report will list a corresponding set of conflicting CVD applications and CVD names. “Unknown Program” will be listed when there is a conflict at a common OS component level where the report could not identify a specific application causing this conflict. Further information at the binary file level (e.g. DLLs) can be found in the detailed report option when right-clicking on the report object.

Please review the conflict outcomes as forecasted by the dry-run report. 
Start first with forecasted downgrades, and consider upgrading the respective software on the reference machine to avoid downgrading software on endpoints.

</div>
</p>
<hr>";

            /// <summary>
            /// Numbering starts at 1 because {0} is taken by the report name in the second format
            /// pass. A literal brace here needs doubling once.
            /// </summary>
            public const string HeaderWithLayering =
                @"
 <b>Generated by: </b>{1}<br>
 <b>Generated on: </b>{2}<br>
 <b>Base layer: </b>{3}<br>
 <b>App layer: </b>{4}<br>
 <b>Compare to: </b>{5}<br>";

            /// <summary>
            /// {0} receives the current assembly version string.
            /// </summary>
            public const string ReportFooter = @"<hr>Generated by EvteTo Mirage v{0}</body></html>";

            /// <summary>
            /// The start of the table.
            /// </summary>
            public const string TableHeaderWithApp =
                @"
<table class='tableclass'>
<tr class='tableheader'>
  <td>Conflict Type</td>
  <td>Layer</td>
  <td>Application in Layer</td>
  <td>Conflicting applications in CVDs</td>
  <td>CVDs</td>
</tr>";

            /// <summary>
            /// The end of the table.
            /// </summary>
            public const string TableFooter = @"</table>";

            /// <summary>
            /// The CVDs with an operating sytem mismatch.
            /// </summary>
            public const string OsMismatchPvdsHeader = @"<hr><p class='plaintext'><b>Module report did not run for the following CVDs due to operating system mismatch with the selected layer:</b><ul>";

            /// <summary>
            /// The CVDs with an operating sytem mismatch.
            /// </summary>
            public const string OsMismatchPvdsFooter = @"</ul></p><hr>";

            /// <summary>
            /// The CVDs with no data.
            /// </summary>
            public const string PvdsWithoutDataHeader =
                @"<hr><p class='plaintext'><b>The Module report cannot run for the following CVDs because of insufficient data in the CVDs:</b><ul>";

            /// <summary>
            /// The CVDs with no data.
            /// </summary>
            public const string PvdsWithoutDataFooter = @"</ul></p><hr>";

            /// <summary>
            /// The CVDs with an errors.
            /// </summary>
            public const string PvdsWithErrorsHeader = @"<hr><p class='plaintext'><b>Module report did not run for the following CVDs due to errors while processing:</b><ul>";

            /// <summary>
            /// The CVDs with an errors.
            /// </summary>
            public const string PvdsWithErrorsFooter = @"</ul></p><hr>";

            public const string ModuleItemLine = @"<li>{0}, Name: {1}, Operating System: {2}";

            public const string StyleHeader = @"<style>";

            public const string StyleFooter = @"</style>";

            /// <summary>
            /// The style sheet of the report.
            /// </summary>
            public const string TableStyle = "\r\n.plaintext\r\n{\r\n font-family: 'Arial',sans-serif;        \r\n}\r\n\r\n.greenplaintext\r\n{\r\n color:green;\r\n}\r\n\r\n.greenplaintext\r\n{\r\n color:green;\r\n}\r\n\r\n.redplaintext\r\n{\r\n color:red;\r\n}\r\n\r\n.categoryheader \r\n{ \r\n  font-size: 1.5em; \r\n  font-family: 'Arial',sans-serif;\r\n  font-weight: bold;\r\n} \r\n\r\n.reportheader\r\n{\r\n   font-family: 'Arial',sans-serif;\r\n   font-weight: bold; \r\n   font-size: 2em;\r\n}\r\n\r\na.reportheader\r\n{\r\n   font-family: 'Arial',sans-serif;\r\n   font-weight: bold; \r\n   font-size: 1em;\r\n}\r\n\r\ntable \r\n{\r\n    width: 100%;\r\n\tborder-width: 5px;\r\n\tborder-spacing: 2px;\r\n\tborder-style: solid;\r\n\tborder-color: gray;\r\n\tborder-collapse: collapse;\r\n\tcellpadding=10;\r\n }\r\n\r\n.tableheader td \r\n{\r\n\tborder-width: 3px;\r\n\tborder-spacing: 2px;\r\n\tborder-style: solid;\r\n\tborder-color: gray;\r\n\tborder-collapse: collapse;\r\n        font-size: 1em; \r\n        font-family: 'Arial',sans-serif;        \r\n        font-weight: bold;\r\n}\r\n\r\n\r\n.vendorheader td\r\n{\r\n\tborder-spacing: 0px;\r\n    background-color: lightgray;\r\n}\r\n\r\n.programheader td\r\n{\r\n\tborder-spacing: 0px;\r\n    background-color: lightgray;\r\n}\r\n\r\ntd\r\n{\r\n        font-family: 'Arial',sans-serif;        \r\n    BORDER-BOTTOM: 0px; BORDER-LEFT: 0px; BORDER-SPACING: 0px; BORDER-TOP: 0px; BORDER-RIGHT: gray 3px solid;\r\n\tpadding: 10px;\r\n}\r\n  /* Folding buttons */\r\n  div.fb {\r\n    text-align: center;\r\n    line-height: 0.8em;\r\n    font-size: 1em;\r\n    margin: 0.2em 0.4em 0em 0.1em;\r\n    height: 0.9em;\r\n    width: 0.9em;\r\n    float: left;\r\n    text-decoration: none;\r\n    font-weight: bold; \r\n    border: 1px solid black;\r\n    border: 1px solid black;\r\n  }\r\n\r\n  td.Downgrade\r\n  {\r\n     font-weight: bold; \r\n     background-color:LightSkyBlue;\r\n  }\r\n\r\n  td.MajorDowngrade\r\n  {\r\n     font-weight: bold; \r\n     background-color:DeepSkyBlue;\r\n  }\r\n\r\n  td.Remove\r\n  {\r\n     font-weight: bold; \r\n     background-color:DeepSkyBlue;\r\n  }\r\n\r\n";

            public const string EmptyReport = @"<p class='message'>No conflicts found</p>";

            /// <summary>
            /// This is applied to the first three cells of the last row in a group. The last two
            /// cells always carry the border.
            /// </summary>
            public const string TdSeparator = "style='border-bottom: 1px solid gray'";

            #endregion
        }

        #endregion

        #region Constants

        /// <summary>
        /// We don't want to see this much CVDs inside a module.
        /// </summary>
        private const int MaxCvdsToShow = 3;

        #endregion

        #region Fields

        /// <summary>
        /// The conflict type string enum.
        /// </summary>
        private readonly ModuleConflictTypeStringEnum conflictTypeStringEnum = new ModuleConflictTypeStringEnum();

        /// <summary>
        /// The module operation string enum.
        /// </summary>
        private readonly ModuleOperationStringEnum moduleOperationStringEnum = new ModuleOperationStringEnum();

        /// <summary>
        /// The report.
        /// </summary>
        private readonly ModuleReport report;

        /// <summary>
        /// The writer.
        /// </summary>
        private readonly StreamWriter writer;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the HtmlModuleReport2 class.
        /// </summary>
        /// <param name="report">
        /// The report.
        /// </param>
        /// <param name="writer">
        /// The writer.
        /// </param>
        public HtmlModuleReport2(ModuleReport report, StreamWriter writer)
        {
            this.report = report;
            this.writer = writer;
        }

        #endregion

        #region Methods

        public void Build()
        {
            BaseImage targetBaseImage = this.report.TargetBaseImage;
            BaseImage targetLayer = this.report.TargetLayer;

            // A null target means devices keep their current layer, so the localized "current
            // layer" text is shown instead of a name.
            string biLayerName =
                ((targetBaseImage == null) ? ManagementStrings.CVDCurrentBaseLayer() : string.Format("{0} ({1})", targetBaseImage.Name, targetBaseImage.GetVersion()));
            string appLayerName =
                ((targetLayer == null) ? ManagementStrings.CVDCurrentAppLayer() : string.Format("{0} ({1})", targetLayer.Name, targetLayer.GetVersion()));

            Write(Html.PageHeader);
            Write(Html.StyleHeader);
            Write(Html.TableStyle);
            Write(Html.StyleFooter);
            // Every value is HTML-encoded before it reaches the page. Argument order must match
            // {0} to {5} after CreateBody has run.
            Write(CreateBody(Html.StartBody, Html.HeaderWithLayering), Encode(SafeString(this.report.Name)), Encode(SafeString(this.report.User)), Encode(SafeString(this.report.CreationDate)), Encode(biLayerName), Encode(appLayerName), Encode(SafeString(this.report.CvdDescription)));

            // The skipped-CVD lists come before the conflict table, and each list is omitted when
            // it is empty.
            WriteOsMismatchPvds();
            WritePvdsWithoutData();
            WritePvdsWithErrors();
            WriteConfilcts();

            Write(Html.ReportFooter, StringUtils.GetCurrentAssemblyVersionString());
        }

        /// <summary>
        /// Writes the Pvds with operating sytems mismatch.
        /// </summary>
        private void WriteOsMismatchPvds()
        {
            WriteModuleItemList(this.report.OsMismatchPvds, Html.OsMismatchPvdsHeader, Html.OsMismatchPvdsFooter);
        }

        /// <summary>
        /// Writes the Pvds with no data.
        /// </summary>
        private void WritePvdsWithoutData()
        {
            WriteModuleItemList(this.report.PvdsWithoutData, Html.PvdsWithoutDataHeader, Html.PvdsWithoutDataFooter);
        }

        /// <summary>
        /// Writes the Pvds with errors.
        /// </summary>
        private void WritePvdsWithErrors()
        {
            WriteModuleItemList(this.report.PvdsWithErrors, Html.PvdsWithErrorsHeader, Html.PvdsWithErrorsFooter);
        }

        /// <summary>
        /// Writes List of module items.
        /// </summary>
        /// <param name="items">
        /// The items.
        /// </param>
        /// <param name="header">
        /// The header to write at the start of the list.
        /// </param>
        /// <param name="footer">
        /// The footer to write at the end of the list.
        /// </param>
        private void WriteModuleItemList(ICollection<ModuleItem> items, string header, string footer)
        {
            // An empty list writes nothing at all, not even its header, so no empty section
            // appears.
            if (items.Count == 0)
            {
                return;
            }

            Write(header);
            foreach (ModuleItem moduleItem in items)
            {
                WriteModuleItem(moduleItem);
            }

            Write(footer);
        }

        /// <summary>
        /// Writes module item.
        /// </summary>
        /// <param name="item">
        /// The module item.
        /// </param>
        private void WriteModuleItem(ModuleItem item)
        {
            Write(Html.ModuleItemLine, Encode(item.Id), Encode(item.ItemName), Encode(item.OS));
        }

        private void WriteConfilcts()
        {
            var conflicts = this.report.ModuleConflicts;
            // This checks the unfiltered list. If Show drops every conflict, the table header and
            // footer are still written with no rows between them.
            if (conflicts.Count == 0)
            {
                Write(Html.EmptyReport);
                return;
            }

            var toReportConflict = PreperConflictsHash(conflicts);

            Write(Html.TableHeaderWithApp);
            // Groups are written in the order the dictionary enumerates them.
            foreach (var reportConflict in toReportConflict.Keys)
            {
                WriteModuleConflict(reportConflict, toReportConflict[reportConflict]);
            }

            Write(Html.TableFooter);
        }

        /// <summary>
        /// Create conflicts hash.
        /// </summary>
        /// <param name="conflicts">
        /// The conflicts.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary{TKey, TValue}"/>.
        /// </returns>
        private static Dictionary<ReportConflict, Dictionary<string, string>> PreperConflictsHash(IEnumerable<ModuleConflict> conflicts)
        {
            // Conflicts are grouped by type, worst operation, layer program and layer type. Within
            // each group they are keyed by CVD program string.
            var reportConflictHash = new Dictionary<ReportConflict, Dictionary<string, string>>();
            foreach (var conflict in conflicts)
            {
                if (!Show(conflict))
                {
                    continue;
                }

                // For OS-level conflicts BiName is the "unknown program" text, so all such
                // conflicts with the same type, operation and layer type merge into one group.
                var reportConflict = new ReportConflict
                {
                    ConflictType = conflict.ConflictType,
                    Operation = conflict.MaxOperation,
                    BiName = GetBiProgramString(conflict),
                    LayerType = (conflict.InLayer ? ManagementStrings.AppLayer() : ManagementStrings.BaseLayer())
                };

                Dictionary<string, string> conflictingProgramsHash;
                if (!reportConflictHash.TryGetValue(reportConflict, out conflictingProgramsHash))
                {
                    conflictingProgramsHash = new Dictionary<string, string>();
                    reportConflictHash[reportConflict] = conflictingProgramsHash;
                }

                string conflictingProgram = GetCvdProgramString(conflict);

                // When two conflicts in a group share a CVD program string, the later one's CVD
                // list replaces the earlier one.
                conflictingProgramsHash[conflictingProgram] = GetCvdsString(conflict);
            }

            return reportConflictHash;
        }

        /// <summary>
        /// Gets the CVDs as 'String'.
        /// </summary>
        /// <param name="conflict">The conflict.</param>
        private static string GetCvdsString(ModuleConflict conflict)
        {
            const int maxCvdsToShow = MaxCvdsToShow;
            // Names are deduplicated as "name (id)", so a CVD that appears under several files or
            // actions counts once.
            var cvdNames = new HashSet<string>();

            foreach (var file in conflict.Files)
            {
                foreach (var action in file.Cvds)
                {
                    var item = action.Item;
                    cvdNames.Add(string.Format("{0} ({1})", item.ItemName, item.Id));
                }
            }

            int count = cvdNames.Count;
            var enumerator = cvdNames.GetEnumerator();
            var output = new StringBuilder();

            // HashSet order is not defined, so which three names are shown is arbitrary.
            for (int i = 0; i < maxCvdsToShow && enumerator.MoveNext(); i++)
            {
                if (i > 0)
                {
                    output.Append(", ");
                }

                output.Append(enumerator.Current);
            }

            // This threshold must stay equal to maxCvdsToShow. With exactly 3 names, all are
            // listed without a count; with 5, the cell reads "5 CVDs (a, b, c...)".
            if (count > 3)
            {
                return string.Format("{0} {1} ({2}...)", count, ManagementStrings.Cvds(), output);
            }

            return output.ToString();
        }

        /// <summary>
        /// Gets the program that we conflict with.
        /// </summary>
        /// <param name="conflict">The conflict.</param>
        private static string GetCvdProgramString(ModuleConflict conflict)
        {
            // The CVD side is unknown for OSComponent and ApplicationAndOS. For those, the OS is
            // the conflicting part on the CVD side.
            if (conflict.ConflictType == ModuleConflictType.OSComponent || conflict.ConflictType == ModuleConflictType.ApplicationAndOS)
            {
                return ManagementStrings.UnknownProgram();
            }

            return GetProgramString(conflict.CvdProgram);
        }

        /// <summary>
        /// Gets the program that's being updated from the aspect of the BI.
        /// </summary>
        /// <param name="conflict">The conflict.</param>
        private static string GetBiProgramString(ModuleConflict conflict)
        {
            // The layer side is unknown for OSComponent and OSAndApplication. For those, the OS is
            // the part being updated on the layer side.
            if (conflict.ConflictType == ModuleConflictType.OSComponent || conflict.ConflictType == ModuleConflictType.OSAndApplication)
            {
                return ManagementStrings.UnknownProgram();
            }

            return GetProgramString(conflict.BiProgram);
        }

        /// <summary>
        /// Gets the program as a 'String'.
        /// </summary>
        /// <param name="cvdProgram">The CVD program.</param>
        private static string GetProgramString(AddRemoveProgram cvdProgram)
        {
            // Appending a char concatenates as a string, e.g. "Viewer" and "9.1" give "Viewer
            // 9.1"; a null version leaves a trailing space.
            return cvdProgram.DisplayName + ' ' + cvdProgram.DisplayVersion;
        }

        /// <summary>
        /// Pure OS-component conflicts are hidden because neither program can be named. Upgrades
        /// are hidden, so only changes, removals, unchanged files and downgrades are listed.
        /// </summary>
        private static bool Show(ModuleConflict conflict)
        {
            if (conflict.ConflictType == ModuleConflictType.OSComponent)
            {
                return false;
            }

            if (conflict.MaxOperation == ModuleOperation.Upgrade || conflict.MaxOperation == ModuleOperation.MajorUpgrade)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The write module conflict.
        /// </summary>
        /// <param name="conflict">
        /// The conflict.
        /// </param>
        private void WriteModuleConflict(ReportConflict conflict, Dictionary<string, string> conflictingPrograms)
        {
            // isFirstLine counts rows. The post-increment test is true only on the first call, and
            // after incrementing it equals count only on the last. For 3 programs the flags are
            // (first, not last), (neither), (not first, last); for 1 program both flags are true.
            int count = conflictingPrograms.Keys.Count;
            int isFirstLine = 0;
            foreach (var key in conflictingPrograms.Keys)
            {
                WriteModuleConflict(conflict.ConflictType, conflict.Operation, conflict.BiName, conflict.LayerType, key, conflictingPrograms[key], (isFirstLine++ == 0), (isFirstLine == count));
            }
        }

        /// <summary>
        /// The write module conflict.
        /// </summary>
        /// <param name="conflictType">
        /// The conflict type.
        /// </param>
        /// <param name="operation">
        /// The operation.
        /// </param>
        /// <param name="biProgram">
        /// The BI program.
        /// </param>
        /// <param name="layerType">
        /// The layer type.
        /// </param>
        /// <param name="conflictingProgram">
        /// The conflicting program.
        /// </param>
        private void WriteModuleConflict(ModuleConflictType conflictType, ModuleOperation operation, string biProgram, string layerType, string conflictingProgram, string cvdsNames, bool isFirstLine, bool isLastLine)
        {
            string td = isLastLine ? Html.TdSeparator : string.Empty;
            // Type, layer and layer program are printed only on the first row, so the group reads
            // as a single merged entry.
            string type = isFirstLine ? string.Format("{0} ({1})", this.conflictTypeStringEnum.ToString(conflictType), this.moduleOperationStringEnum.ToString(operation)) : string.Empty;

            const string LineTemplate =
                @"
<tr>
  <td {0}>{1}</td>
  <td {0}>{2}</td>
  <td {0}>{3}</td>
  <td style='border-bottom: 1px solid gray'>{4}</td>
  <td style='border-bottom: 1px solid gray'>{5}</td>
</tr>";
            // Cell text is encoded. td is inserted raw because it is markup, not text.
            Write(LineTemplate, td, Encode(type), Encode(isFirstLine ? layerType : string.Empty), Encode(isFirstLine ? biProgram : string.Empty), Encode(conflictingProgram), Encode(cvdsNames));
        }

        /// <summary>
        /// Writes string.
        /// </summary>
        /// <param name="s">
        /// The string.
        /// </param>
        private void Write(string s)
        {
            // This overload writes the text unformatted, so braces in style and markup constants
            // pass through as they are.
            this.writer.WriteLine(s);
        }

        /// <summary>
        /// Writes formatted string.
        /// </summary>
        /// <param name="s">
        /// The string to format.
        /// </param>
        /// <param name="args">
        /// The arguments of the format.
        /// </param>
        private void Write(string s, params object[] args)
        {
            // The template is parsed by string.Format, so any literal brace in it must be doubled.
            this.writer.WriteLine(string.Format(s, args));
        }

        /// <summary>
        /// Safe string.
        /// </summary>
        /// <param name="s">
        /// The string.
        /// </param>
        /// <returns>
        /// The safe string.
        /// </returns>
        private static string SafeString(string s)
        {
            return s == null ? "" : s;
        }

        /// <summary>
        /// HTML-encodes a value for output as text.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The encoded text.
        /// </returns>
        private static string Encode(object value)
        {
            // Convert.ToString turns null into an empty string. HtmlEncode then escapes characters
            // such as <, > and &, so the values cannot add markup.
            return WebUtility.HtmlEncode(Convert.ToString(value)) ?? string.Empty;
        }

        /// <summary>
        /// Creates the body.
        /// </summary>
        /// <param name="bodyTemplate">
        /// The body template.
        /// </param>
        /// <param name="header">
        /// The header.
        /// </param>
        /// <returns>
        /// The created body.
        /// </returns>
        private static string CreateBody(string bodyTemplate, string header)
        {
            // This is the first format pass. The header is inserted as an argument, so its own
            // placeholders survive for the second pass.
            return string.Format(bodyTemplate, header);
        }

        #endregion
    }
}
