/*
 * Converts reflector agents reported by the server into ReflectorInfo lists and builds a
 * signature-to-path lookup from a manifest. BuildReflectorsList logs its input and delegates to
 * the static ToReflectorInfos. That method keeps input order and gives each agent one
 * ReflectorInfo holding one connection string per local address.
 */
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using System.Collections.Generic;

namespace Ralsalia.Agent
{
    public class PeerCacheUtils : IPeerCacheUtils
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PeerCacheUtils));

        public IList<ReflectorInfo> BuildReflectorsList(ICollection<AgentInformation> availableReflectors)
        {
            List<ReflectorInfo> reflectorList = new List<ReflectorInfo>();

            // availableReflectors must not be null. An empty collection returns a new empty list
            // and skips the per-entry trace logging.
            if (availableReflectors.Count == 0)
            {
                logger.DebugFormat("No available reflectors found");
                return reflectorList;
            }

            logger.DebugFormat("Building reflectors list: [ {0} entries total ]", availableReflectors.Count);
            PrintReflectorList(availableReflectors);

            return PeerCacheStaticUtils.ToReflectorInfos(availableReflectors);
        }

        private static void PrintReflectorList(IEnumerable<AgentInformation> availableReflectors)
        {
            foreach (AgentInformation reflector in availableReflectors)
            {
                logger.TraceFormat("\tReflector {0}", reflector);    
            }
        }
    }

    public class PeerCacheStaticUtils
    {
        public static IList<ReflectorInfo> ToReflectorInfos(IEnumerable<AgentInformation> reflectors)
        {
            IList<ReflectorInfo> reflectorInfos = new List<ReflectorInfo>();

            foreach (AgentInformation agentInfo in reflectors)
            {
                ReflectorInfo reflectorInfo = ToReflectorInfo(agentInfo);
                reflectorInfos.Add(reflectorInfo);
            }

            return reflectorInfos;
        }

        /// <summary>
        /// Each string becomes its own single-connection reflector; for example, two strings give
        /// two ReflectorInfo entries with one connection each.
        /// </summary>
        public static IList<ReflectorInfo> ToReflectorInfos(IEnumerable<string> reflectors)
        {
            IList<ReflectorInfo> reflectorInfos = new List<ReflectorInfo>();

            foreach (string reflector in reflectors)
            {
                reflectorInfos.Add(new ReflectorInfo(new[] { reflector }));
            }

            return reflectorInfos;
        }

        /// <summary>
        /// An agent with two local addresses yields a ReflectorInfo with two strings in address
        /// order; an agent with none yields an empty array.
        /// </summary>
        public static ReflectorInfo ToReflectorInfo(AgentInformation agentInfo)
        {
            List<string> connections = new List<string>();
            foreach (AddressItem addressItem in agentInfo.LocalAddresses)
            {
                connections.Add(BranchReflectorUtils.AddrToString(agentInfo, addressItem));
            }

            return new ReflectorInfo(connections.ToArray());
        }

        /// <summary>
        /// Only File nodes whose content ManifestUtils treats as data are kept, and those nodes are
        /// cast to FileEntry. When two files share a DataSignature, the indexer assignment
        /// overwrites the entry instead of throwing, so the later path in the manifest wins.
        /// </summary>
        public static IDictionary<Signature, string> PrepareTranslationTable(IEnumerable<ManifestNode> manifest)
        {
            IDictionary<Signature, string> translationTable = new Dictionary<Signature, string>();
            foreach (ManifestNode node in manifest)
            {
                if (node.Type == EntryType.File && ManifestUtils.IsContentData(node.Content))
                {
                    FileEntry file = (FileEntry)node;
                    translationTable[file.DataSignature] = file.Path;
                }
            }

            return translationTable;
        }
    }
}
