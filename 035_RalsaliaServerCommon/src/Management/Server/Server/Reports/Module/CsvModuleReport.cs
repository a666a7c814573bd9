namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    using System.Collections.Generic;
    using System.IO;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// CSV Module report.
    /// </summary>
    public class CsvModuleReport
    {
        #region Fields

        /// <summary>
        /// The report.
        /// </summary>
        private readonly ModuleReport report;

        /// <summary>
        /// The writer.
        /// </summary>
        private readonly TextWriter writer;

        /// <summary>
        /// The current line.
        /// </summary>
        private CsvLine csvLine;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the CsvModuleReport class.
        /// </summary>
        /// <param name="report">
        /// The report.
        /// </param>
        /// <param name="writer">
        /// The writer.
        /// </param>
        public CsvModuleReport(ModuleReport report, TextWriter writer)
        {
            this.report = report;
            this.writer = writer;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Build the report.
        /// </summary>
        public void Build()
        {
            // The header goes first. Its column order must match the order of the writes in
            // WriteLine.
            WriteHeader();
            IterateConflicts(this.report.ModuleConflicts);
        }

        /// <summary>
        /// Iterate over the conflicts.
        /// </summary>
        /// <param name="conflicts">
        /// The conflicts.
        /// </param>
        private void IterateConflicts(IEnumerable<ModuleConflict> conflicts)
        {
            // The conflict columns are set once and reused for every file and action below. A
            // conflict with no files, or with files that have no actions, produces no line.
            foreach (var conflict in conflicts)
            {
                // csvLine is a mutable struct held in a field, so these assignments change it in
                // place. Copying it into a local would leave the field unchanged and write stale
                // values.
                this.csvLine.conflictBiProgram = conflict.BiProgram.DisplayName;
                this.csvLine.conflictCvdProgram = conflict.CvdProgram.DisplayName;
                this.csvLine.conflictType = conflict.ConflictType.ToString();
                // InLayer true means the conflict comes from the app layer; otherwise it comes
                // from the base layer.
                this.csvLine.conflictOrigin = conflict.InLayer ? "App" : "Base";
                IterateRows(conflict.Files);
            }
        }

        /// <summary>
        /// Returns the layer name; or None if the layer is null.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns>The layer name.</returns>
        private static string LayerName(BaseImage layer)
        {
            if (layer == null)
            {
                // A missing layer is shown as the localized None text rather than as an empty
                // field.
                return ManagementStrings.None();
            }

            // The format is name then version in parentheses, e.g. layer "Office" at version 2
            // gives "Office (2)".
            return string.Format("{0} ({1})", layer.Name, layer.GetVersion());
        }


        /// <summary>
        /// Iterate over the conflicts.
        /// </summary>
        /// <param name="rows">
        /// The conflicts.
        /// </param>
        private void IterateRows(IEnumerable<ModuleFile> rows)
        {
            foreach (var row in rows)
            {
                // These overwrite the previous file's values. Every column is reassigned before
                // WriteLine runs, so no value leaks between lines.
                this.csvLine.path = row.Path;
                this.csvLine.biVersion = row.FileVersion;
                this.csvLine.fileDescription = row.FileDescription;

                IterateActions(row.Cvds);
            }
        }

        /// <summary>
        /// The iterate actions.
        /// </summary>
        /// <param name="actions">
        /// The actions.
        /// </param>
        private void IterateActions(IEnumerable<ModuleAction> actions)
        {
            foreach (var action in actions)
            {
                // One CSV line is written per (conflict, file, action). For example, 1 conflict
                // with 2 files of 3 actions each gives 6 lines.
                this.csvLine.operation = action.Operation.ToString();
                this.csvLine.cvdVersion = action.Info.FileVersion;

                var biTarget = action.Item.OldBaseImage;
                this.csvLine.currentCvdBi = LayerName(biTarget);

                var layerTarget = action.Item.OldLayer;
                this.csvLine.currentCvdLayer = LayerName(layerTarget);
                // A null item name becomes empty, and WriteQuotedString writes that as an empty
                // field.
                this.csvLine.cvd = action.Item.ItemName ?? "";
                WriteLine();
            }
        }

        /// <summary>
        /// Writes the string to the CSV.
        /// </summary>
        /// <param name="s">The string.</param>
        private void WriteQuotedString(string s)
        {
            // Null and empty values become an empty unquoted field. Every field, including the
            // last, ends with a comma, so each 12-column line carries a trailing comma.
            if (string.IsNullOrEmpty(s))
            {
                this.writer.Write(",");
                return;
            }

            // Embedded quotes are doubled and the value is quoted, so commas and line breaks stay
            // inside the field, e.g. He said "hi" is written as "He said ""hi""",.
            string quotedString = s.Replace("\"", "\"\"");
            this.writer.Write(string.Format("\"{0}\",", quotedString));
        }

        /// <summary>
        /// Write the header line.
        /// </summary>
        private void WriteHeader()
        {
            this.WriteQuotedString("Layer Program");
            this.WriteQuotedString("CVD Program");
            this.WriteQuotedString("Conflict Type");
            this.WriteQuotedString("Conflict Origin");
            this.WriteQuotedString("Path");
            this.WriteQuotedString("File Description");
            this.WriteQuotedString("CVD");
            this.WriteQuotedString("Action");
            this.WriteQuotedString("File Version (CVD)");
            this.WriteQuotedString("File Version (Layer)");
            this.WriteQuotedString("Current CVD Base Layer");
            this.WriteQuotedString("Current CVD App Layer");
            this.writer.WriteLine("");
        }

        /// <summary>
        /// Write the current line.
        /// </summary>
        private void WriteLine()
        {
            // This order must match WriteHeader: the BI program goes under "Layer Program", and
            // cvdVersion comes before biVersion.
            this.WriteQuotedString(this.csvLine.conflictBiProgram);
            this.WriteQuotedString(this.csvLine.conflictCvdProgram);
            this.WriteQuotedString(this.csvLine.conflictType);
            this.WriteQuotedString(this.csvLine.conflictOrigin);
            this.WriteQuotedString(this.csvLine.path);
            this.WriteQuotedString(this.csvLine.fileDescription);
            this.WriteQuotedString(this.csvLine.cvd);
            this.WriteQuotedString(this.csvLine.operation);
            this.WriteQuotedString(this.csvLine.cvdVersion);
            this.WriteQuotedString(this.csvLine.biVersion);
            this.WriteQuotedString(this.csvLine.currentCvdBi);
            WriteQuotedString(this.csvLine.currentCvdLayer);
            this.writer.WriteLine("");
        }

        /// <summary>
        /// CSV Line.
        /// </summary>
        private struct CsvLine
        {
            #region Fields

            /// <summary>
            /// The conflict programs.
            /// </summary>
            public string conflictBiProgram;

            /// <summary>
            /// The conflict programs.
            /// </summary>
            public string conflictCvdProgram;

            /// <summary>
            /// The conflict type.
            /// </summary>
            public string conflictType;

            /// <summary>
            /// The conflict origin.
            /// </summary>
            public string conflictOrigin;

            /// <summary>
            /// The file path.
            /// </summary>
            public string path;

            /// <summary>
            /// The file description.
            /// </summary>
            public string fileDescription;

            /// <summary>
            /// The CVD.
            /// </summary>
            public string cvd;

            /// <summary>
            /// The operation: upgrade, downgrade, etc.
            /// </summary>
            public string operation;

            /// <summary>
            /// The CVD version.
            /// </summary>
            public string cvdVersion;

            /// <summary>
            /// The BI version.
            /// </summary>
            public string biVersion;

            /// <summary>
            /// The base-layer of the CVD.
            /// </summary>
            public string currentCvdBi;

            /// <summary>
            /// The app-layer of the CVD.
            /// </summary>
            public string currentCvdLayer;

            #endregion
        }

        #endregion
    }
}
