/*
 * Looks up report templates by Guid, lists all templates or their info records, and refreshes the
 * store.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    public interface IReportTemplateStore
    {
        ReportTemplate GetTemplateReport(Guid guid);

        IList<ReportTemplate> GetAllReportTemplates();

        IList<ReportTemplateInfo> GetAllReportTemplatesInfo();

        void RefreshReportTemplatesStore();
    }
}
