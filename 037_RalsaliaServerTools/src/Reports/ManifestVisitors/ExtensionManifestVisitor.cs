using Ralsalia.Common.Manifest;
using Ralsalia.Server.Tools.Reports.Sis;

namespace Ralsalia.Server.Tools.Reports.ManifestVisitors
{
    /// <summary>
    /// Groups the files by extension (lower case, with its dot), one row each.
    /// </summary>
    internal class ExtensionManifestVisitor : ManifestVisitor
    {
        public ExtensionManifestVisitor(MemorySis sis, int maxInstancePerExt) : base(sis, maxInstancePerExt)
        {
        }

        private class ExtensionEntry : Entry
        {
            public ExtensionEntry(ManifestVisitor parent, string extension, int maxInstances) : base(parent, maxInstances)
            {
                Extension = extension;
            }

            public string Extension { get; private set; }
        }

        public override void Visit(ManifestNode node)
        {
            base.Visit(node);
            if (node.Type != EntryType.File)
                return;
            string extension = ReportUtils.GetExtension(node.Name);
            if (!EntryList.ContainsKey(extension))
                EntryList[extension] = new ExtensionEntry(this, extension, MaxInstancePerEntry);
            EntryList[extension].Add((FileEntry)node);
        }

        protected override string GetFirstColumnName()
        {
            return "Extension";
        }

        protected override string GetFirstColumnValue(Entry entry)
        {
            return ((ExtensionEntry)entry).Extension;
        }
    }
}
