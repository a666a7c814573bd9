namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.DirectoryServices.ActiveDirectory;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using Ralsalia.Common;
    using Ralsalia.Common.Time;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Gateway;

    /// <summary>
    /// The caller's permissions, the directory's domains, units and groups, gateway
    /// configuration, and the bandwidth limits and network savings the web reports read.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        /// <summary>
        /// How long a gateway is given to answer a configuration.
        /// </summary>
        private static readonly TimeSpan GatewayConfigurationTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Each permission the calling user holds: the admin API's callers carry their
        /// permissions as the roles of their principal.
        /// </summary>
        public PermissionsListInfo GetPermissions() {
            var principal = Thread.CurrentPrincipal;
            var permissions = new PermissionsListInfo();
            foreach (string permission in RalsaliaPermissions.PermissionsNames) {
                permissions.SetPermission(permission, principal != null && principal.IsInRole(permission));
            }
            return permissions;
        }

        /// <summary>
        /// The domains of the server's forest, and the organizational units and groups of its
        /// domain. A server outside a domain has none.
        /// </summary>
        public AdData ListAdData() {
            var data = new AdData { Domains = new string[0], OrganizationalUnits = new NamePair[0], Groups = new NamePair[0] };
            try {
                data.Domains = Forest.GetCurrentForest().Domains.Cast<Domain>().Select(d => d.Name).ToArray();
                using (var root = Domain.GetComputerDomain().GetDirectoryEntry()) {
                    data.OrganizationalUnits = FindNames(root, "(objectClass=organizationalUnit)");
                    data.Groups = FindNames(root, "(objectClass=group)");
                }
            } catch (ActiveDirectoryObjectNotFoundException e) {
                logger.Warn("The server is not in a domain, so there is no directory data to list", e);
            }
            return data;
        }

        private static NamePair[] FindNames(DirectoryEntry root, string filter) {
            using (var searcher = new DirectorySearcher(root, filter, new[] { "name", "distinguishedName" })) {
                searcher.PageSize = 1000;
                using (var results = searcher.FindAll()) {
                    return results.Cast<SearchResult>().Select(r => new NamePair {
                        Name = (string)r.Properties["name"][0],
                        FullName = (string)r.Properties["distinguishedName"][0]
                    }).ToArray();
                }
            }
        }

        /// <summary>
        /// The gateway is sent its new configuration and its answer awaited; on success its record
        /// is updated.
        /// </summary>
        public bool ConfigureGatewayServer(GatewayServerNode updated, out string message) {
            GatewayRestError result = null;
            using (var answered = new ManualResetEvent(false)) {
                serverCommonEnvironment.GetGatewayRestProxy(updated).ConfigureGateway(updated, error => {
                    result = error;
                    answered.Set();
                });
                if (!answered.WaitOne(GatewayConfigurationTimeout)) {
                    result = new GatewayRestError(GatewayRestErrorCode.NetworkError);
                }
            }
            message = result.Code.ToString();
            if (result.Code != GatewayRestErrorCode.Succeed) {
                return false;
            }
            storage.RunUpdate(s => commonStorageOperations.UpdateGateway(s, updated));
            return true;
        }

        /// <summary>
        /// Every bandwidth limit, in the form the bandwidth settings import reads.
        /// </summary>
        public string GetBandwidthLimitingConfig() {
            var limits = storage.RunQuery(commonStorageOperations.GetBandwidthLimits);
            var root = new XElement("BandwidthLimits", limits.Select(limit => new XElement("Limit",
                new XAttribute("SubnetMaskV4", limit.SubnetMaskV4 ?? 0),
                new XAttribute("Site", limit.Site ?? string.Empty),
                limit.DownloadLimit.HasValue ? new XAttribute("DownloadLimit", limit.DownloadLimit.Value) : null,
                limit.UploadLimit.HasValue ? new XAttribute("UploadLimit", limit.UploadLimit.Value) : null,
                new XAttribute("StartTime", limit.StartTime ?? string.Empty),
                new XAttribute("EndTime", limit.EndTime ?? string.Empty),
                new XAttribute("DaysOfWeek", DaysOfWeekUtility.ToDaysOfWeekString(limit.DaysOfWeek)))));
            return root.ToString();
        }

        /// <summary>
        /// What the transfers moved against what their data came to: the bytes deduplication and
        /// compression kept off the network.
        /// </summary>
        public string GetNetworkSavingsReport() {
            var transactions = storage.RunQuery(s => commonStorageOperations.ListDataTransactions(s.CreateCriteria(typeof(DataTransaction))));
            long total = SumValues(transactions.Select(t => t.TotalDataSize));
            long transferred = SumValues(transactions.Select(t => t.ActualTransferSize));
            return new XElement("NetworkSavings",
                                new XAttribute("Transactions", transactions.Count),
                                new XAttribute("TotalDataSize", total),
                                new XAttribute("ActualTransferSize", transferred),
                                new XAttribute("SavedSize", total - transferred)).ToString();
        }
    }
}
