/*
 * Maps CVD query elements for the assigned policy, base images, layers, reference and web-blocking
 * flags, user names and container transfer counters onto NHibernate criteria over CVD records. The
 * three-field policy and base-image-name filters keep their id, name, major and minor paths for a
 * PvdThreeFieldsPageGetter, but build the criterion itself by delegating to a private single-field
 * string, numeric or version filter. Derived filters reuse a parent's paths and page getter by
 * calling its parameterless constructor and then replacing FieldCode with their own element code.
 * The whole-base-image filters turn a null value into an IS NULL or IS NOT NULL test on the
 * association and otherwise compare by the image's version.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Combined policy filter: passes the CVD "id" plus the policy name, major and minor paths to
    /// ThreeFieldsQueryFilter under CVD_POLICY and pages through a PvdThreeFieldsPageGetter, but
    /// builds no criterion itself.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_POLICY)]
    public class PvdPolicyQueryFilter : ThreeFieldsQueryFilter
    {
        /// <summary>
        /// The name and version subclasses below run this parameterless constructor for their field
        /// paths and page getter, so changing the paths here changes theirs too.
        /// </summary>
        public PvdPolicyQueryFilter() : base("id", "policy.name", "policy.majorVersion", "policy.minorVersion", ElementProperties.CVD_POLICY)
        {
            PageGetter = new PvdThreeFieldsPageGetter(this);
        }
        /// <summary>
        /// Filtering directly on CVD_POLICY throws; a criterion comes only from a subclass that
        /// overrides this method.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            throw new System.NotSupportedException();
        }
    }


    /// <summary>
    /// Policy-name filter that inherits the three policy paths and the PvdThreeFieldsPageGetter
    /// from PvdPolicyQueryFilter but answers to CVD_POLICY_NAME.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_POLICY_NAME)]
    public class PvdPolicyNameQueryFilter : PvdPolicyQueryFilter
    {
        /// <summary>
        /// String filter on "policy.name" that builds the real criterion; as a field initializer it
        /// is created before the base constructor runs.
        /// </summary>
        private readonly InnerPvdPolicyQueryFilter innerFilter = new InnerPvdPolicyQueryFilter();
        public PvdPolicyNameQueryFilter()
        {
            // The base constructor set CVD_POLICY; this overwrites it after the base constructor,
            // including its PageGetter assignment, has already run.
            this.FieldCode = ElementProperties.CVD_POLICY_NAME;
        }
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Goes through the inner filter's ApplyFilter, not ApplyFilterInternal as the version
            // filter below does, so any handling StringQueryFilter adds in ApplyFilter also
            // applies to the name comparison.
            return innerFilter.ApplyFilter(session,criteria,op,value);
        }
        /// <summary>
        /// Sealed and private, so this string comparison on "policy.name" is reachable only through
        /// the outer filter.
        /// </summary>
        private sealed class InnerPvdPolicyQueryFilter : StringQueryFilter
        {
            /// <summary>
            /// Sets no PageGetter of its own; paging comes from the outer filter's
            /// PvdThreeFieldsPageGetter.
            /// </summary>
            public InnerPvdPolicyQueryFilter()
                :base("policy.name", ElementProperties.CVD_POLICY_NAME)
            {
                
            }
        }
    }


    /// <summary>
    /// Policy-version filter that inherits the policy paths and page getter from
    /// PvdPolicyQueryFilter, switches to CVD_POLICY_VERSION and compares versions through a nested
    /// ImageVersionQueryFilter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_POLICY_VERSION)]
    public class PvdPolicyVersionQueryFilter : PvdPolicyQueryFilter
    {
        /// <summary>
        /// Created before the base constructor runs; it carries the policy name, major and minor
        /// paths but applies image-version comparison to them.
        /// </summary>
        private readonly InnerPvdPolicyVersionQueryFilter innerFilter = new InnerPvdPolicyVersionQueryFilter();
        public PvdPolicyVersionQueryFilter()
        {
            // Replaces the CVD_POLICY code left by the base constructor.
            this.FieldCode = ElementProperties.CVD_POLICY_VERSION;
        }
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Calls the inner filter's ApplyFilterInternal directly rather than its ApplyFilter,
            // so the value goes straight to the image-version comparison.
            return innerFilter.ApplyFilterInternal(session, criteria, op, value);
        }


        /// <summary>
        /// Public nested class that passes "policy.name" as its first path, where the other
        /// ImageVersionQueryFilter users in this file pass an id path.
        /// </summary>
        public class InnerPvdPolicyVersionQueryFilter : ImageVersionQueryFilter
        {
            public InnerPvdPolicyVersionQueryFilter():base("policy.name", "policy.majorVersion", "policy.minorVersion", ElementProperties.CVD_POLICY_VERSION)
            {}
        }
    }


    /// <summary>
    /// Plain string filter parameterised by path and code, shared by the pending and actual
    /// base-image name filters to compare a single name column.
    /// </summary>
    internal class InnerCvdLayerNameQueryFilter : StringQueryFilter
    {
        public InnerCvdLayerNameQueryFilter(string fieldName, ElementProperties cvdLayerName)
            : base(fieldName, cvdLayerName) { }
    }

    /// <summary>
    /// Filter on the pending base image's name: it passes "id" and the pendingBaseImage name, major
    /// and minor paths for the PvdThreeFieldsPageGetter, yet filters on "pendingBaseImage.name"
    /// alone.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_PENDING_BASE_IMAGE_NAME)]
    public class PvdPendingBaseImageNameQueryFilter : ThreeFieldsQueryFilter
    {
        /// <summary>
        /// Holds the string comparison on the pending image's name; created before the base
        /// constructor runs.
        /// </summary>
        private readonly InnerCvdLayerNameQueryFilter innerFilter = new InnerCvdLayerNameQueryFilter("pendingBaseImage.name", ElementProperties.CVD_PENDING_BASE_IMAGE_NAME);
        public PvdPendingBaseImageNameQueryFilter()
            : base("id", "pendingBaseImage.name", "pendingBaseImage.majorVersion", "pendingBaseImage.minorVersion", ElementProperties.CVD_PENDING_BASE_IMAGE_NAME)
        {
            PageGetter = new PvdThreeFieldsPageGetter(this);
        }

        /// <summary>
        /// Delegates through the inner filter's ApplyFilter, so the operator and value are applied
        /// to "pendingBaseImage.name" only, never to the version paths.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            return innerFilter.ApplyFilter(session, criteria, op, value);
        }
    }
    

    /// <summary>
    /// Counterpart of the pending-name filter for actualBaseImage, with the same structure and
    /// every path and code switched to the actual base image.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_ACTUAL_BASE_IMAGE_NAME)]
    public class PvdActualBaseImageNameQueryFilter : ThreeFieldsQueryFilter
    {
        /// <summary>
        /// Holds the string comparison on "actualBaseImage.name"; created before the base
        /// constructor runs.
        /// </summary>
        private readonly InnerCvdLayerNameQueryFilter innerFilter = new InnerCvdLayerNameQueryFilter("actualBaseImage.name", ElementProperties.CVD_ACTUAL_BASE_IMAGE_NAME);
        public PvdActualBaseImageNameQueryFilter()
            : base("id", "actualBaseImage.name", "actualBaseImage.majorVersion", "actualBaseImage.minorVersion", ElementProperties.CVD_ACTUAL_BASE_IMAGE_NAME)
        {
            PageGetter = new PvdThreeFieldsPageGetter(this);
        }

        /// <summary>
        /// Applies the operator and value only to the actual image's name, through the inner
        /// filter's ApplyFilter.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            return innerFilter.ApplyFilter(session, criteria, op, value);
        }
    }
    
    
    /// <summary>
    /// Version filter on the pending base image's major and minor numbers, keyed by the CVD "id";
    /// PvdPendingBaseImageQueryFilter builds on it.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_PENDING_BASE_IMAGE_VERSION)]
    public class PvdBaseImageVersionQueryFilter : ImageVersionQueryFilter
    {
        public PvdBaseImageVersionQueryFilter()
            : base("id", "pendingBaseImage.majorVersion", "pendingBaseImage.minorVersion", ElementProperties.CVD_PENDING_BASE_IMAGE_VERSION)
        {
            PageGetter = new PvdThreeFieldsPageGetter(this);
        }
    }
    
    
    /// <summary>
    /// Version filter on the actual base image's major and minor numbers, keyed by the CVD "id";
    /// PvdActualBaseImageQueryFilter builds on it.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_ACTUAL_BASE_IMAGE_VERSION)]
    public class PvdActualBaseImageVersionQueryFilter : ImageVersionQueryFilter
    {
        public PvdActualBaseImageVersionQueryFilter() : base("id", "actualBaseImage.majorVersion", "actualBaseImage.minorVersion",ElementProperties.CVD_ACTUAL_BASE_IMAGE_VERSION)
        {
            PageGetter = new PvdThreeFieldsPageGetter(this);
        }
    }
    
    /// <summary>
    /// Whole pending-base-image filter: inherits the pending version paths and page getter,
    /// relabels itself CVD_PENDING_BASE_IMAGE and accepts either null or a BaseImage as its value.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_PENDING_BASE_IMAGE)]
    public class PvdPendingBaseImageQueryFilter : PvdBaseImageVersionQueryFilter
    {
        public PvdPendingBaseImageQueryFilter()
        {
            // Replaces the CVD_PENDING_BASE_IMAGE_VERSION code set by the base constructor.
            this.FieldCode = ElementProperties.CVD_PENDING_BASE_IMAGE;
        }
        /// <summary>
        /// Example: Eq with null yields pendingBaseImage IS NULL, Neq with null yields IS NOT NULL,
        /// and Eq with a BaseImage hands that image's GetVersion() result to the base version
        /// comparison.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // A null value has no version to compare, so it becomes a presence test on the
            // association itself.
            if (value == null)
            {
                if (op.EnumValue == QueryFilterOperator.Codes.Eq)
                    return Restrictions.IsNull("pendingBaseImage");
                if (op.EnumValue == QueryFilterOperator.Codes.Neq)
                    return Restrictions.Not(Restrictions.IsNull("pendingBaseImage"));
                // Any operator other than Eq or Neq with a null value is rejected.
                throw new System.NotSupportedException();
            }
            else
            {
                // A value that is not a BaseImage makes this cast throw InvalidCastException; only
                // the version reaches the base comparison, so the image's other fields play no
                // part.
                return base.ApplyFilterInternal(session, criteria, op, ((Ralsalia.Common.SerializedObjects.BaseImage) value).GetVersion());
            }
        }
    }
    
    
    /// <summary>
    /// Whole actual-base-image filter, built like the pending one: inherits the actual version
    /// paths and page getter and accepts null or a BaseImage.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_ACTUAL_BASE_IMAGE)]
    public class PvdActualBaseImageQueryFilter : PvdActualBaseImageVersionQueryFilter
    {
        public PvdActualBaseImageQueryFilter()
        {
            // Replaces the CVD_ACTUAL_BASE_IMAGE_VERSION code set by the base constructor.
            this.FieldCode = ElementProperties.CVD_ACTUAL_BASE_IMAGE;
        }
        /// <summary>
        /// Eq with null yields actualBaseImage IS NULL, Neq with null yields IS NOT NULL, and a
        /// BaseImage value is compared by its version.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            if (value == null)
            {
                if (op.EnumValue == QueryFilterOperator.Codes.Eq)
                    return Restrictions.IsNull("actualBaseImage");
                if (op.EnumValue == QueryFilterOperator.Codes.Neq)
                    return Restrictions.Not(Restrictions.IsNull("actualBaseImage"));
                // Any operator other than Eq or Neq with a null value is rejected.
                throw new System.NotSupportedException();
            }
            else
            {
                // A non-BaseImage value makes this cast throw InvalidCastException; only its
                // version is passed on to the base comparison.
                return base.ApplyFilterInternal(session, criteria, op, ((Ralsalia.Common.SerializedObjects.BaseImage)value).GetVersion());
            }
        }
    }


    /// <summary>
    /// Numeric filter parameterised by column path and code, used to compare a single layer or
    /// base-image id.
    /// </summary>
    internal class InnerCvdLayerIdQueryFilter : NumericQueryFilter
    {
        public InnerCvdLayerIdQueryFilter(string columnName, ElementProperties elementProperty) : base(columnName, elementProperty)
        {
        }
    }

    /// <summary>
    /// Base for filtering CVDs by the id of a linked base image or layer: it passes "id" and the
    /// layer id path to ThreeFieldsQueryFilter with null major and minor paths, and builds its
    /// criterion from a numeric filter on that path alone.
    /// </summary>
    public class InnerCvdLayerIdQueryFilterBase : ThreeFieldsQueryFilter
    {
        /// <summary>
        /// The numeric comparison on the layer id path, set once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly IQueryFilter numericQueryFilter;

        public InnerCvdLayerIdQueryFilterBase(string layerIdField, ElementProperties fieldName) : base("id", layerIdField, null, null,fieldName)
        {
            // Reuses the same path and code as the three-field base, so the criterion and the
            // stored fields describe the same column.
            numericQueryFilter = new InnerCvdLayerIdQueryFilter(layerIdField, fieldName);
        }

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Example: the actual base-image subclass with value 7 compares "actualBaseImage.id"
            // with 7 under the given operator, through the numeric filter's ApplyFilter.
            return numericQueryFilter.ApplyFilter(session, criteria, op, value);
        }
    }

    /// <summary>
    /// Filters CVDs by the id of their actual base image; it sets no PageGetter of its own.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_ACTUAL_BASE_IMAGE_ID)]
    public class CvdActualBaseImageIdQueryFilter : InnerCvdLayerIdQueryFilterBase
    {
        public CvdActualBaseImageIdQueryFilter():base("actualBaseImage.id", ElementProperties.CVD_ACTUAL_BASE_IMAGE_ID)
        {

        }
    }

    /// <summary>
    /// Filters CVDs by the id of their pending base image; it sets no PageGetter of its own.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_PENDING_BASE_IMAGE_ID)]
    public class CvdPendingBaseImageIdQueryFilter : InnerCvdLayerIdQueryFilterBase
    {
        public CvdPendingBaseImageIdQueryFilter() : base("pendingBaseImage.id", ElementProperties.CVD_PENDING_BASE_IMAGE_ID)
        {
            
        }
    }

    /// <summary>
    /// Filters CVDs by the id of their actual layer through the "actualLayer.id" path; no
    /// PageGetter is set here.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_ACTUAL_LAYER_ID)]
    public class CvdActualLayerIdQueryFilter : InnerCvdLayerIdQueryFilterBase
    {
        public CvdActualLayerIdQueryFilter()
            : base("actualLayer.id", ElementProperties.CVD_ACTUAL_LAYER_ID)
        {

        }
    }

    /// <summary>
    /// Filters CVDs by the id of their pending layer through the "pendingLayer.id" path; no
    /// PageGetter is set here.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_PENDING_LAYER_ID)]
    public class CvdPendingLayerIdQueryFilter : InnerCvdLayerIdQueryFilterBase
    {
        public CvdPendingLayerIdQueryFilter() : base("pendingLayer.id", ElementProperties.CVD_PENDING_LAYER_ID)
        {
            
        }
    }


    /// <summary>
    /// Boolean CVD filter on the "reference" property under CVD_IS_REFERENCE, paged through a
    /// PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_IS_REFERENCE)]
    public class PvdIsReferenceQueryFilter : BoolQueryFilter
    {
        public PvdIsReferenceQueryFilter()
            : base("reference", ElementProperties.CVD_IS_REFERENCE)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Boolean CVD filter on the "blockWebAccess" property under CVD_WEB_BLOCKED, paged through a
    /// PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_WEB_BLOCKED)]
    public class PvdWebBlockedQueryFilter : BoolQueryFilter
    {
        public PvdWebBlockedQueryFilter()
            : base("blockWebAccess", ElementProperties.CVD_WEB_BLOCKED)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// String filter on the nested "container.username" path; CVD_USERNAME below reads the CVD's
    /// own "lastUser" instead.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_USERNAME)]
    public class CvdContainerUserNameQueryFilter : StringQueryFilter
    {
        public CvdContainerUserNameQueryFilter()
            : base("container.username", ElementProperties.CVD_CONTAINER_USERNAME)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// String filter tagged CVD_USERNAME that matches the CVD's "lastUser" property, not the
    /// container's username.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_USERNAME)]
    public class CvdUserNameQueryFilter : StringQueryFilter
    {
        public CvdUserNameQueryFilter()
            : base("lastUser", ElementProperties.CVD_USERNAME)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Numeric filter on the container's "downloadTotalCount", reached through the "container"
    /// association and paged via PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT)]
    public class CvdContainerDownloadTotalFileCountQueryFilter : NumericQueryFilter
    {
        public CvdContainerDownloadTotalFileCountQueryFilter()
            : base("container.downloadTotalCount", ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Numeric filter on the container's "downloadTotalDone" counter, paged via PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_DONE)]
    public class CvdContainerDownloadTotalFileDoneQueryFilter : NumericQueryFilter
    {
        public CvdContainerDownloadTotalFileDoneQueryFilter()
            : base("container.downloadTotalDone", ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_DONE)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Numeric filter on the container's "uploadTotalCount" counter, paged via PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_COUNT)]
    public class CvdContainerUploadTotalFileCountQueryFilter : NumericQueryFilter
    {
        public CvdContainerUploadTotalFileCountQueryFilter()
            : base("container.uploadTotalCount", ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_COUNT)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Numeric filter on the container's "uploadTotalDone" counter, paged via PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_DONE)]
    public class CvdContainerUploadTotalFileDoneQueryFilter : NumericQueryFilter
    {
        public CvdContainerUploadTotalFileDoneQueryFilter()
            : base("container.uploadTotalDone", ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_DONE)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Filter that passes the container's "downloadTotalByteCount" path to SizeMBToBytesQueryFilter
    /// and pages via PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT)]
    public class CvdContainerDownloadTotalByteCountQueryFilter : SizeMBToBytesQueryFilter
    {
        public CvdContainerDownloadTotalByteCountQueryFilter()
            : base("container.downloadTotalByteCount", ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Filter that passes the container's "downloadTotalByteDone" path to SizeMBToBytesQueryFilter
    /// and pages via PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE)]
    public class CvdContainerDownloadTotalByteDoneQueryFilter : SizeMBToBytesQueryFilter
    {
        public CvdContainerDownloadTotalByteDoneQueryFilter()
            : base("container.downloadTotalByteDone", ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Filter that passes the container's "uploadTotalByteCount" path to SizeMBToBytesQueryFilter
    /// and pages via PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_COUNT)]
    public class CvdContainerUploadTotalByteCountQueryFilter : SizeMBToBytesQueryFilter
    {
        public CvdContainerUploadTotalByteCountQueryFilter()
            : base("container.uploadTotalByteCount", ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_COUNT)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Filter that passes the container's "uploadTotalByteDone" path to SizeMBToBytesQueryFilter
    /// and pages via PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_DONE)]
    public class CvdContainerUploadTotalByteDoneQueryFilter : SizeMBToBytesQueryFilter
    {
        public CvdContainerUploadTotalByteDoneQueryFilter()
            : base("container.uploadTotalByteDone", ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_DONE)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Date-time filter on the container's "lastDownloadTime", tagged CVD_CONTAINER_DOWNLOAD_TIME
    /// and paged through a PvdPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TIME)]
    public class CvdContainerLastDownloadTimeQueryFilter : DateTimeQueryFilter
    {
        public CvdContainerLastDownloadTimeQueryFilter()
            : base("container.lastDownloadTime", ElementProperties.CVD_CONTAINER_DOWNLOAD_TIME)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
