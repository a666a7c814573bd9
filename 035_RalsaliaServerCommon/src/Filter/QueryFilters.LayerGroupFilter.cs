/*
 * Query filters for layer groups. id, name and description each map one field onto the numeric or
 * string base and page through LayerGroupPageGetter. The base-layer filters use three-field bases
 * with LayerGroupThreeFieldsPageGetter, and the base-layer one hands its criterion to an untagged
 * inner string filter. The app-layer filters test no column of the group itself: they build a
 * subquery over LayerGroupBaseImageRelation rows joined to a layer of layerType 1 and keep groups
 * whose ID_FIELD_NAME value is among the matching group_id values.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.LAYERGROUP_ID)]
    public class LayerGroupIdQueryFilter : NumericQueryFilter
    {
        public LayerGroupIdQueryFilter() : base("id", ElementProperties.LAYERGROUP_ID) 
        { 
            PageGetter = new LayerGroupPageGetter(this); 
        }
    }

    [QueryFilterType(ElementProperties.LAYERGROUP_NAME)]
    public class LayerGroupNameQueryFilter : StringQueryFilter
    {
        public LayerGroupNameQueryFilter()
            : base("name", ElementProperties.LAYERGROUP_NAME)
        {
            PageGetter = new LayerGroupPageGetter(this); 
        }
    }

    [QueryFilterType(ElementProperties.LAYERGROUP_DESCRIPION)]
    public class LayerGroupDescriptionQueryFilter : StringQueryFilter
    {
        public LayerGroupDescriptionQueryFilter() : base("description", ElementProperties.LAYERGROUP_DESCRIPION) 
        { 
            PageGetter = new LayerGroupPageGetter(this); 
        }
    }

    /// <summary>
    /// Untagged helper with no PageGetter of its own; it lets LayerGroupBaseLayerQueryFilter reuse
    /// plain string matching on one field.
    /// </summary>
    class InnerLayerGroupBaseLayerNameQueryFilter : StringQueryFilter
    {
        public InnerLayerGroupBaseLayerNameQueryFilter(string fieldName, ElementProperties cvdLayerName) : 
            base(fieldName, cvdLayerName)
        { }
    }

    [QueryFilterType(ElementProperties.LAYERGROUP_BASELAYER)]
    public class LayerGroupBaseLayerQueryFilter : ThreeFieldsQueryFilter
    {
        public LayerGroupBaseLayerQueryFilter() : base("id", "baselayerName", "baselayerMajorVersion", "baselayerMinorVersion", ElementProperties.LAYERGROUP_BASELAYER)
        {
            PageGetter = new LayerGroupThreeFieldsPageGetter(this);
        }

        /// <summary>
        /// Only the name reaches the query: op and value go to the inner string filter on
        /// baselayerName, so the version fields given to the base constructor take no part in this
        /// criterion.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            return innerFilter.ApplyFilter(session, criteria, op, value);
        }

        InnerLayerGroupBaseLayerNameQueryFilter innerFilter = new InnerLayerGroupBaseLayerNameQueryFilter("baselayerName", ElementProperties.LAYERGROUP_BASELAYER);
    }

    [QueryFilterType(ElementProperties.LAYERGROUP_BASELAYER_VERSION)]
    public class LayerGroupBaseLayerVersionQueryFilter : ImageVersionQueryFilter
    {
        public LayerGroupBaseLayerVersionQueryFilter() : base("id", "baselayerMajorVersion", "baselayerMinorVersion", ElementProperties.LAYERGROUP_BASELAYER_VERSION)
        {
            PageGetter = new LayerGroupThreeFieldsPageGetter(this);
        }
    }

    [QueryFilterType( ElementProperties.LAYERGROUP_APPLAYER )]
    public class LayerGroupAppLayersQueryFilter : QueryColumnFilterBase
    {
        /// <summary>
        /// "layer.name" is resolved inside the subquery built by ApplyFilter, where "layer" is the
        /// alias of the joined layer, not against the layer group itself.
        /// </summary>
        public LayerGroupAppLayersQueryFilter() :
            base("layer.name", ElementProperties.LAYERGROUP_APPLAYER)
        {}

        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // The inner join plus layerType 1 limits candidates to layers of that type, so a group
            // with no such layer never matches, whatever the operator.
            DetachedCriteria lgNames = DetachedCriteria.For<LayerGroupBaseImageRelation>()
                .CreateAlias("layer", "layer", NHibernate.SqlCommand.JoinType.InnerJoin)
                .Add(Restrictions.Eq("layer.layerType", 1));
            
            ICriterion relevantCriterion = base.ApplyFilter(session, criteria, op, value);
            
            // The criterion from the base is added to the subquery, not the outer criteria.
            // Distinct group_id values form the set: relations (group 4, layer A), (group 4, layer
            // B) and (group 7, layer B) with a criterion matching name B give {4, 7}, and groups 4
            // and 7 are kept.
            DetachedCriteria layerGroupIds = lgNames.Add(relevantCriterion)
                .SetProjection(Projections.Distinct(Projections.Property("group_id")));

            return Subqueries.PropertyIn(ID_FIELD_NAME, layerGroupIds);
        }
    }

    [QueryFilterType(ElementProperties.LAYERGROUP_APPLAYER_VERSION)]
    public class LayerGroupAppLayerVersionQueryFilter : ImageVersionQueryFilter
    {
        public LayerGroupAppLayerVersionQueryFilter() : base("id", "layer.majorVersion", "layer.minorVersion", ElementProperties.LAYERGROUP_APPLAYER_VERSION)
        { 
            PageGetter = new LayerGroupThreeFieldsPageGetter(this); 
        }

        /// <summary>
        /// Same subquery pattern as LayerGroupAppLayersQueryFilter, but the inner test is whatever
        /// the base ImageVersionQueryFilter builds on layer.majorVersion and layer.minorVersion,
        /// resolved through the same "layer" alias.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            DetachedCriteria lgVersions = DetachedCriteria.For<LayerGroupBaseImageRelation>()
                .CreateAlias("layer", "layer", NHibernate.SqlCommand.JoinType.InnerJoin)
                .Add(Restrictions.Eq("layer.layerType", 1));
            
            ICriterion relevantCriterion = base.ApplyFilterInternal(session, criteria, op, value);
            
            DetachedCriteria layerGroupIds = lgVersions.Add(relevantCriterion)
                .SetProjection(Projections.Distinct(Projections.Property("group_id")));

            return Subqueries.PropertyIn(ID_FIELD_NAME, layerGroupIds);
        }
    }
}
