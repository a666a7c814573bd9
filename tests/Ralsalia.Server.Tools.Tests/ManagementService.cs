using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.Tests
{
    // The part of the admin contract that the tested tools call, under the name and namespace of
    // the real contract, so the 026 proxy talks to it unchanged.
    [ServiceContract(Namespace = "http://Ralsalia.Config", Name = "IAdminApi")]
    public interface IAdminApiPart
    {
        [OperationContract]
        QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties);

        [OperationContract]
        QueryPage<CollectionInfo> NextCollections(PageProperties pageProperties);

        [OperationContract]
        CollectionId AddCollection(string name, string description, FilterExpression filter);

        [OperationContract]
        void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds);

        [OperationContract]
        string GetBandwidthLimitingConfig();

        [OperationContract]
        IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams);

        [OperationContract]
        string GetCommonServerConfig();

        [OperationContract]
        void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits);

        [OperationContract]
        Version GetServerVersion();

        [OperationContract]
        QueryPage<ManagementCvdInfo> NextArchivedPvds(PageProperties pageProperties);

        [OperationContract]
        IList<TaskInfo> RemovePvds(IList<PvdId> pvdIds);

        [OperationContract]
        string GetConfigParam(string key);

        [OperationContract]
        QueryPage<BaseImageInfo> NextBIs(PageProperties pageProperties);

        [OperationContract]
        IList<AssignmentCompatibilityValidationResult> ValidateMigration(IDictionary<PvdId, DomainInfo> migrationPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers);

        [OperationContract]
        TaskInfo Migrate(IList<CvdIdDomainInfoPair> migrationPairs, IList<PvdId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly);

        [OperationContract]
        QueryPage<ReportInfo> NextReports(PageProperties pageProperties);

        [OperationContract]
        byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat);

        [OperationContract]
        IList<EventId> ImportVolume(string volumeName, string volumePath, string volumeDesciption, PolicyIdentifier uploadPolicyId);

        [OperationContract]
        IList<EventInfo> GetEvents(IList<EventId> eventIds);

        [OperationContract]
        IList<CollectionInfo> ListAllCollections();

        [OperationContract]
        QueryPage<ManagementCvdInfo> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties);

        [OperationContract]
        int CountCollectionElements(CollectionId collectionId);

        [OperationContract]
        TaskInfo ForceRemoveVolume(int volumeId);

        [OperationContract]
        IList<TaskInfo> GetTasks(IList<TaskId> taskIds);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void AddVolume(string name, string path, string description);
    }

    /// <summary>
    /// The management server's side of the calls, on this machine's management port: it answers
    /// from the CVDs and collections it holds and keeps what it was asked to change.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ManagementService : IAdminApiPart, IDisposable
    {
        public readonly List<ManagementCvdInfo> Cvds = new List<ManagementCvdInfo>();
        public readonly List<ManagementCvdInfo> ArchivedCvds = new List<ManagementCvdInfo>();
        public readonly List<long> RemovedCvds = new List<long>();
        public readonly List<BaseImageInfo> Layers = new List<BaseImageInfo>();
        public readonly List<string> Migrations = new List<string>();
        public readonly List<ReportInfo> Reports = new List<ReportInfo>();
        public readonly List<CollectionInfo> Collections = new List<CollectionInfo>();
        public readonly Dictionary<int, List<long>> CollectionCvds = new Dictionary<int, List<long>>();
        public readonly List<FilterExpression> CvdFilters = new List<FilterExpression>();
        public string BandwidthLimitingConfig;
        public IList<SubnetBandwidthLimitInfo> BandwidthLimits;
        public Dictionary<string, string> ConfigParams;
        public string CommonServerConfig;
        private readonly ServiceHost host;

        public ManagementService()
        {
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IAdminApiPart), new BasicHttpBinding(), "http://localhost:" + NetUtils.MgmtDefaultPort + NetUtils.MgmtLocation);
            host.Open();
        }

        public QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties)
        {
            CvdFilters.Add(pageProperties.Filter);
            return Page(Cvds, pageProperties);
        }

        public QueryPage<CollectionInfo> NextCollections(PageProperties pageProperties)
        {
            return Page(Collections, pageProperties);
        }

        public CollectionId AddCollection(string name, string description, FilterExpression filter)
        {
            var collection = new CollectionInfo { CollectionId = new CollectionId { Id = Collections.Count + 1 }, Name = name };
            Collections.Add(collection);
            return collection.CollectionId;
        }

        public void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            if (!CollectionCvds.ContainsKey(collectionId.Id))
            {
                CollectionCvds[collectionId.Id] = new List<long>();
            }
            CollectionCvds[collectionId.Id].AddRange(pvds.Select(pvd => pvd.Id));
        }

        public string GetBandwidthLimitingConfig()
        {
            return BandwidthLimitingConfig;
        }

        public void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits)
        {
            BandwidthLimits = limits;
        }

        public IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams)
        {
            ConfigParams = configParams;
            return new List<ValidationProblem>();
        }

        public string GetCommonServerConfig()
        {
            return CommonServerConfig;
        }

        public Version GetServerVersion()
        {
            return new Version(1, 0);
        }

        public QueryPage<ManagementCvdInfo> NextArchivedPvds(PageProperties pageProperties)
        {
            return Page(ArchivedCvds, pageProperties);
        }

        public IList<TaskInfo> RemovePvds(IList<PvdId> pvdIds)
        {
            RemovedCvds.AddRange(pvdIds.Select(pvd => pvd.Id));
            return new List<TaskInfo>();
        }

        public string GetConfigParam(string key)
        {
            return ConfigParams[key];
        }

        public QueryPage<BaseImageInfo> NextBIs(PageProperties pageProperties)
        {
            return Page(Layers, pageProperties);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateMigration(IDictionary<PvdId, DomainInfo> migrationPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            return new List<AssignmentCompatibilityValidationResult>();
        }

        // Each migration is kept as "cvd ids / base layer / app layers / download only".
        public TaskInfo Migrate(IList<CvdIdDomainInfoPair> migrationPairs, IList<PvdId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly)
        {
            Migrations.Add(string.Join(",", migrationPairs.Select(pair => pair.PvdId.Id)) + " / " + biIdentifier.ToStringNoGuid() + " / " +
                string.Join(",", (appLayerIdentifiers ?? new List<ImageIdentifier>()).Select(layer => layer.ToStringNoGuid()).OrderBy(layer => layer)) + " / " + downloadOnly);
            return new TaskInfo { TaskId = new TaskId { Id = 40 + Migrations.Count }, Name = TaskName.Migration, StatusCode = TaskStatusCode.Running };
        }

        public QueryPage<ReportInfo> NextReports(PageProperties pageProperties)
        {
            return Page(Reports, pageProperties);
        }

        // The report's name and the format, deflate-compressed as the server sends report content.
        public byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat)
        {
            var content = new MemoryStream();
            using (var deflate = new DeflateStream(content, CompressionMode.Compress))
            {
                byte[] text = Encoding.UTF8.GetBytes(Reports.Single(report => report.ReportId.Id == reportId.Id).Name + "," + reportFormat);
                deflate.Write(text, 0, text.Length);
            }
            return content.ToArray();
        }

        // The import itself happens on the server; it reports no events here.
        public IList<EventId> ImportVolume(string volumeName, string volumePath, string volumeDesciption, PolicyIdentifier uploadPolicyId)
        {
            return new List<EventId>();
        }

        public IList<EventInfo> GetEvents(IList<EventId> eventIds)
        {
            return new List<EventInfo>();
        }

        public IList<CollectionInfo> ListAllCollections()
        {
            return Collections;
        }

        public QueryPage<ManagementCvdInfo> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties)
        {
            return Page(Cvds.Where(cvd => CollectionCvds[collectionId.Id].Contains(cvd.PvdId.Id)).ToList(), pageProperties);
        }

        public int CountCollectionElements(CollectionId collectionId)
        {
            return CollectionCvds[collectionId.Id].Count;
        }

        // The removal is done at once: the task is no longer listed.
        public TaskInfo ForceRemoveVolume(int volumeId)
        {
            return new TaskInfo { TaskId = new TaskId { Id = 60 + volumeId }, Name = TaskName.ForceRemoveVolume, StatusCode = TaskStatusCode.Running };
        }

        public IList<TaskInfo> GetTasks(IList<TaskId> taskIds)
        {
            return new List<TaskInfo>();
        }

        // The server refuses the volume, as it does for a name another volume holds.
        public void AddVolume(string name, string path, string description)
        {
            throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.ADD_VOLUME_FAILED, ServerEventMinorCode.VOLUME_ALREADY_EXISTS, name));
        }

        private static QueryPage<T> Page<T>(List<T> all, PageProperties pageProperties)
        {
            int pageCount = Math.Max(1, (all.Count + pageProperties.PageSize - 1) / pageProperties.PageSize);
            var elements = all.Skip((pageProperties.PageIndex - 1) * pageProperties.PageSize).Take(pageProperties.PageSize).ToList();
            return new QueryPage<T>(elements, pageCount, pageProperties.PageIndex, all.Count, pageProperties.PageIndex < pageCount);
        }

        public void Dispose()
        {
            host.Close();
        }
    }
}
