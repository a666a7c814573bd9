using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region Volume query filters

    /// <summary>
    /// All volume filters fetch pages through VolumePageGetter. A new volume column needs the same
    /// getter to page the same list.
    /// </summary>
    [QueryFilterType(ElementProperties.VolumeId)]
    public class VolumeIdQueryFilter : NumericQueryFilter
    {
        public VolumeIdQueryFilter() : base("id", ElementProperties.VolumeId)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VolumeName)]
    public class VolumeNameQueryFilter : NumericQueryFilter
    {
        public VolumeNameQueryFilter() : base("name", ElementProperties.VolumeName)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VolumeDesc)]
    public class VolumeDescQueryFilter : NumericQueryFilter
    {
        public VolumeDescQueryFilter() : base("description", ElementProperties.VolumeDesc)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VolumePath)]
    public class VolumePathQueryFilter : NumericQueryFilter
    {
        public VolumePathQueryFilter() : base("path", ElementProperties.VolumePath)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    /// <summary>
    /// Capacity and free space use SizeGBToBytesQueryFilter. They are the only volume filters not
    /// built on a plain numeric or enum base, so changing that base changes how an entered size is
    /// read for both.
    /// </summary>
    [QueryFilterType(ElementProperties.VolumeCap)]
    public class VolumeCapQueryFilter : SizeGBToBytesQueryFilter
    {
        public VolumeCapQueryFilter() : base("capacity", ElementProperties.VolumeCap)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VolumeFree)]
    public class VolumeFreeQueryFilter : SizeGBToBytesQueryFilter
    {
        public VolumeFreeQueryFilter() : base("freeSpace", ElementProperties.VolumeFree)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VolumeCVDs)]
    public class VolumeCVDsQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The "cvdsCount" field is filtered with the numeric base, like the id.
        /// </summary>
        public VolumeCVDsQueryFilter() : base("cvdsCount", ElementProperties.VolumeCVDs)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VolumeState)]
    public class VolumeStateQueryFilter : EnumQueryFilter
    {
        /// <summary>
        /// State, user state and volume type use EnumQueryFilter, so each one matches against a
        /// fixed set of values rather than text.
        /// </summary>
        public VolumeStateQueryFilter() : base("state", ElementProperties.VolumeState)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VolumeUserState)]
    public class VolumeUserStateQueryFilter : EnumQueryFilter
    {
        public VolumeUserStateQueryFilter() : base("userState", ElementProperties.VolumeUserState)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VolumeVolumeType)]
    public class VolumeVolumeTypeQueryFilter : EnumQueryFilter
    {
        public VolumeVolumeTypeQueryFilter() : base("volumeType", ElementProperties.VolumeVolumeType)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    #endregion
}
