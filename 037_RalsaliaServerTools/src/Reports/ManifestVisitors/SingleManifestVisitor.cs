/*
 * Produces a separate report for each manifest: StartManifest sets the cvd id and resets the
 * wrapped visitor, Visit forwards nodes, and EndManifest dumps to a CSV file under a folder named
 * after that cvd id.
 */
using System.IO;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.Reports.ManifestVisitors
{
    class SingleManifestVisitor : IManifestVisitor
    {
        private readonly string cvdOutputDir;
        private readonly string csvFileName;
        private readonly ManifestVisitor realVisitor;

        public SingleManifestVisitor(ManifestVisitor realVisitor, string cvdOutputDir, string csvFileName)
        {
            this.realVisitor = realVisitor;
            this.cvdOutputDir = cvdOutputDir;
            this.csvFileName = csvFileName;
        }

        public void StartManifest(long cvdId)
        {
            realVisitor.CurrentCvdId = cvdId;
            realVisitor.Reset();
        }

        public void EndManifest()
        {
            TextWriter writer = CreateWriter();
            realVisitor.Dump(writer);
        }

        private TextWriter CreateWriter()
        {
            // For cvd 42 the file is written to cvdOutputDir/42/csvFileName; the folder is created
            // when it is missing, and an existing file of that name is overwritten.
            string fullCvdOutputDir = Path.Combine(cvdOutputDir, realVisitor.CurrentCvdId.ToString());
            if (!Directory.Exists(fullCvdOutputDir))
            {
                Directory.CreateDirectory(fullCvdOutputDir);
            }
            return new StreamWriter(Path.Combine(fullCvdOutputDir, csvFileName));
        }

        public void Visit(ManifestNode node)
        {
            realVisitor.Visit(node);
        }

        public void Done()
        {
        }
    }
}
