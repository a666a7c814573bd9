using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// The report templates of the report templates folder (one XML file each), read on first use
    /// and again when refreshed. A file that is no template is logged and left out.
    /// </summary>
    public class ReportTemplateStore : IReportTemplateStore
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ReportTemplateStore));

        private readonly string folder;
        private IList<ReportTemplate> templates;

        public ReportTemplateStore()
            : this(Constants.ReportTemplatesFolder)
        {
        }

        public ReportTemplateStore(string folder)
        {
            this.folder = folder;
        }

        private IList<ReportTemplate> Templates
        {
            get
            {
                if (templates == null)
                {
                    RefreshReportTemplatesStore();
                }
                return templates;
            }
        }

        public ReportTemplate GetTemplateReport(Guid guid)
        {
            return Templates.FirstOrDefault(t => t.ReportGuid == guid);
        }

        public IList<ReportTemplate> GetAllReportTemplates()
        {
            return Templates;
        }

        public IList<ReportTemplateInfo> GetAllReportTemplatesInfo()
        {
            return Templates.Select(t => new ReportTemplateInfo(t.ReportGuid, t.Name, t.Description)).ToList();
        }

        public void RefreshReportTemplatesStore()
        {
            var loaded = new List<ReportTemplate>();
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.xml"))
                {
                    try
                    {
                        loaded.Add(XmlUtils.XmlDeserializeObject<ReportTemplate>(file));
                    }
                    catch (InvalidOperationException e)
                    {
                        logger.Warn(string.Format("{0} is not a report template", file), e);
                    }
                }
            }
            logger.InfoFormat("Loaded {0} report templates from {1}", loaded.Count, folder);
            templates = loaded;
        }
    }
}
