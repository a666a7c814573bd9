/*
 * Declares the volume filters, one class for each ElementProperties key. Each passes that key and
 * a name string to a base filter and then attaches a new VolumePageGetter built around itself. The
 * bases are NumericQueryFilter; SizeGBToBytesQueryFilter for capacity and free space; and
 * EnumQueryFilter for state, user state and volume type.
 */
using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region Volume query filters

    /// <summary>
    /// The attribute key is a compile-time constant and matches the key given to the base
    /// constructor.
    /// </summary>
    [QueryFilterType(ElementProperties.VOLUME_ID)]
    public class VolumeIdQueryFilter : NumericQueryFilter
    {
        public VolumeIdQueryFilter() : base("id", ElementProperties.VOLUME_ID)
        {
            // This is created after the base constructor has run, so the getter is handed a filter
            // that already holds its name and key; each instance gets its own getter.
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VOLUME_NAME)]
    public class VolumeNameQueryFilter : NumericQueryFilter
    {
        public VolumeNameQueryFilter() : base("name", ElementProperties.VOLUME_NAME)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VOLUME_DESCRIPTION)]
    public class VolumeDescQueryFilter : NumericQueryFilter
    {
        public VolumeDescQueryFilter() : base("description", ElementProperties.VOLUME_DESCRIPTION)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VOLUME_PATH)]
    public class VolumePathQueryFilter : NumericQueryFilter
    {
        public VolumePathQueryFilter() : base("path", ElementProperties.VOLUME_PATH)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VOLUME_CAPACITY)]
    public class VolumeCapQueryFilter : SizeGBToBytesQueryFilter
    {
        /// <summary>
        /// Capacity and the free-space filter below are the only classes here that use
        /// SizeGBToBytesQueryFilter.
        /// </summary>
        public VolumeCapQueryFilter() : base("capacity", ElementProperties.VOLUME_CAPACITY)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VOLUME_FREE_SPACE)]
    public class VolumeFreeQueryFilter : SizeGBToBytesQueryFilter
    {
        public VolumeFreeQueryFilter() : base("freeSpace", ElementProperties.VOLUME_FREE_SPACE)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VOLUME_CVDS)]
    public class VolumeCVDsQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The key VOLUME_CVDS pairs with the name "cvdsCount" through the numeric base.
        /// </summary>
        public VolumeCVDsQueryFilter() : base("cvdsCount", ElementProperties.VOLUME_CVDS)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VOLUME_STATE)]
    public class VolumeStateQueryFilter : EnumQueryFilter
    {
        /// <summary>
        /// EnumQueryFilter base; the user-state and volume-type filters below use it too.
        /// </summary>
        public VolumeStateQueryFilter() : base("state", ElementProperties.VOLUME_STATE)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VOLUME_USER_STATE)]
    public class VolumeUserStateQueryFilter : EnumQueryFilter
    {
        public VolumeUserStateQueryFilter() : base("userState", ElementProperties.VOLUME_USER_STATE)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.VOLUME_VOLUME_TYPE)]
    public class VolumeVolumeTypeQueryFilter : EnumQueryFilter
    {
        /// <summary>
        /// The last of the three enum filters in this file.
        /// </summary>
        public VolumeVolumeTypeQueryFilter() : base("volumeType", ElementProperties.VOLUME_VOLUME_TYPE)
        {
            PageGetter = new VolumePageGetter(this);
        }
    }
    #endregion
}
