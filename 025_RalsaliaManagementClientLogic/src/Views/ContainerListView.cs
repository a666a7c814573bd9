/*
 * Supplies the pieces a paged container list needs to match and show rows. The extractor and both
 * comparers work on ContainerId alone, so a row is recognised by its id even when its other fields
 * change. The IPv4 column turns the stored numeric address into display text and leaves a zero
 * address blank.
 */
using System;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    internal class ContainerIdentityExtractor : IIdentityExtractor<ContainerInfo, ContainerId>
    {
        #region IIdentityExtractor<ContainerInfo,ContainerId> Members

        public ContainerId ExtractIdentity(ContainerInfo element)
        {
            return element.ContainerId;
        }

        #endregion
    }

    public class ContainerInfoContentComparer : DefaultContentComparer<ContainerInfo>
    {
        public ContainerInfoContentComparer(IListView<ContainerInfo> view)
            : base(view)
        {
        }

        #region DefaultContentComparer<ContainerInfo> Members

        public override int GetHashCode(ContainerInfo obj)
        {
            return obj.ContainerId.GetHashCode();
        }

        #endregion
    }

    public class ContainerInfoIdentityComparer : IIdentityComparer<ContainerInfo>
    {
        #region IIdentityComparer<ContainerInfo> Members

        /// <summary>
        /// Two null containers count as equal and one null as unequal; otherwise rows match only by
        /// ContainerId.
        /// </summary>
        public bool Equals(ContainerInfo x, ContainerInfo y)
        {
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
            {
                return true;
            }
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
            {
                return false;
            }

            return x.ContainerId.Equals(y.ContainerId);
        }

        public long GetHashCode(ContainerInfo obj)
        {
            // Hashing by the id's numeric Id keeps the hash consistent with Equals above.
            return obj.ContainerId.Id;
        }

        #endregion
    }

    #region column infos

    [Serializable]
    public class IpAddressV4Column : GenericColumnInfo<ContainerInfo>
    {
        #region ctor

        public IpAddressV4Column(bool visible)
            : base(ElementProperties.CONTAINER_IP_ADDRESS_V4, 128, visible)
        {
        }

        #endregion

        #region GenericColumnInfo<ContainerInfo> Members

        protected override string InnerCalculatePresentedString(ContainerInfo item)
        {
            // A zero address shows as an empty cell; any other value is formatted by
            // NetUtils.DecodeSubnetMaskV4.
            return item.IpAddressV4 == 0
                       ? String.Empty
                       : NetUtils.DecodeSubnetMaskV4(item.IpAddressV4);
        }

        public override ColumnInfo Clone()
        {
            return new IpAddressV4Column(this.Visible) {DisplayName = this.DisplayName, Size = this.Size};
        }

        /// <summary>
        /// Returning false marks this column as not filterable.
        /// </summary>
        public override bool Filterable
        {
            get { return false; }
        }

        #endregion
    }
        #endregion
}
