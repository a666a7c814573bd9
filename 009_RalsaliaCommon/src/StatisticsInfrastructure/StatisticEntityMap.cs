/*
 * Collects statistic entities by id, each with a name, a parent id and an entity type, and can be
 * serialized as a data contract. ConcatenateMap merges another map into this one and keeps the
 * existing entity wherever both maps hold the same id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ralsalia.Common.Logger;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Common.StatisticsInfrastructure
{
    [DataContract]
    public class StatisticEntityMap
    {
        protected static readonly ILogger logger = LogFactory.GetLogger(typeof(StatisticEntityMap));
        [DataMember]
        public readonly Dictionary<long, StatisticEntity> entities;

        public StatisticEntityMap()
        {
            entities = new Dictionary<long, StatisticEntity>();
        }

        public void AddEntity(long parentId, long entityId, string name, MetricEntityTypes entityType)
        {
            // The enum is stored as a short; a duplicate entityId makes Dictionary.Add throw
            // ArgumentException.
            entities.Add(entityId, new StatisticEntity {Name = name, ParentId = parentId, EntityType = (short) entityType});

        }
        public void AddEntity(long entityId, StatisticEntity entity)
        {
            entities.Add(entityId, entity);
        }

        public void ConcatenateMap(StatisticEntityMap newMap)
        {
            foreach (long entityId in newMap.entities.Keys)
            {
                // Existing entries win, and a skipped entity is only logged at debug level. Added
                // entities are the same objects as in newMap.
                if(entities.ContainsKey(entityId))
                    logger.DebugFormat("Skipping add of entity {0},{1},{2},{3} because the entityId exists in map",
                        newMap.entities[entityId].ParentId, entityId, newMap.entities[entityId].Name, newMap.entities[entityId].EntityType);
                else
                    AddEntity(entityId, newMap.entities[entityId]);
            }
        }
    }
}
