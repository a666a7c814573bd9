/*
 * Feeds files from many manifests into one ManifestVisitor without resetting it, so Done writes a
 * single combined report to the summary writer; StartManifest only updates the cvd id used to tag
 * samples.
 */
using System.IO;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.Reports.ManifestVisitors
{
    class MultiManifestVisitor  : IManifestVisitor
    {
        private readonly TextWriter summaryWriter;
        private readonly ManifestVisitor realVisitor;

        public MultiManifestVisitor(ManifestVisitor realVisitor, TextWriter summaryWriter)
        {
            this.realVisitor = realVisitor;
	        this.summaryWriter = summaryWriter;
        }

        public void StartManifest(long cvdId)
        {
            realVisitor.CurrentCvdId = cvdId;
        }

        public void EndManifest()
        {
        }

        public void Visit(ManifestNode node)
        {
            realVisitor.Visit(node);
        }

        public void Done()
        {
			realVisitor.Dump(summaryWriter);
        }
    }
}
