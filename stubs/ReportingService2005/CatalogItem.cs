using System;

namespace Ralsalia.Management.ReportCommon
{
    /// <summary>
    /// Stand-in for the reporting server client's CatalogItem; see ReportingService2005.csproj.
    /// An item of the reporting server's catalog, as its ListChildren call describes it.
    /// </summary>
    public class CatalogItem
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public ItemTypeEnum Type { get; set; }

        public string Description { get; set; }

        public string CreatedBy { get; set; }

        public string ModifiedBy { get; set; }

        public DateTime ModifiedDate { get; set; }
    }
}
