/*
 * Implements IManifestVisitor with every callback left empty, so a manifest walk given this
 * visitor collects and changes nothing.
 */
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.ManifestVisitors
{
    public class MultiManifestVisitor : IManifestVisitor
    {
        public MultiManifestVisitor()
        {
        }

        public void StartManifest(long cvdId)
        {
        }

        public void EndManifest()
        {
        }

        public void Visit(FileEntry node)
        {
        }

        public void Done()
        {
        }
    }
}
