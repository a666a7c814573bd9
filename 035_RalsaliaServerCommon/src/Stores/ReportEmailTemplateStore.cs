namespace Ralsalia.Server.Common.Stores
{
    using System;
    using System.IO;
    using System.Text;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Server.Common.Environments;

    /// <summary>
    /// The e-mail a report schedule (web report container) sends its reports with, as the JSON text
    /// the web console edits, kept in one file per container among the service files
    /// ("ServiceFiles\Reports\EmailTemplates\&lt;container id&gt;").
    /// </summary>
    public class ReportEmailTemplateStore : IReportEmailTemplateStore
    {
        private const string TemplatesRelativePath = "ServiceFiles\\Reports\\EmailTemplates";
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ReportEmailTemplateStore));

        private readonly IServerCommonEnvironment environment;

        public ReportEmailTemplateStore(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        private static FileProperties TemplateFile(long containerId)
        {
            return new FileProperties { path = TemplatesRelativePath + "\\" + containerId, type = FileType.DiskOnlyData };
        }

        /// <summary>
        /// Null when the container has no template.
        /// </summary>
        public string GetReportEmailTemplate(long containerId)
        {
            IFileSystem fileSystem = environment.VolumeMounter.MountDedupFileSystem(environment.ServiceFilesVolume);
            if (!fileSystem.Exists(TemplateFile(containerId)))
            {
                return null;
            }
            using (IFileStream file = fileSystem.OpenFile(TemplateFile(containerId), FileMode.Open, FileAccess.Read))
            using (var reader = new StreamReader(new StreamWrapper(file), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// False (and logged) when the template could not be written.
        /// </summary>
        public bool UpdateReportEmailTemplate(long containerId, string emailString)
        {
            try
            {
                IFileSystem fileSystem = environment.VolumeMounter.MountDedupFileSystem(environment.ServiceFilesVolume);
                fileSystem.CreateDirectory(new FileProperties { path = TemplatesRelativePath, type = FileType.DiskOnlyData });
                byte[] content = Encoding.UTF8.GetBytes(emailString ?? string.Empty);
                using (IFileStream file = fileSystem.OpenFile(TemplateFile(containerId), FileMode.Create, FileAccess.Write))
                using (var stream = new StreamWrapper(file))
                {
                    stream.Write(content, 0, content.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to write the e-mail template of report container " + containerId, ex);
                return false;
            }
        }
    }
}
