using System.Windows;
using System.Windows.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon.Controls;

namespace Ralsalia.Management.Wpf
{
    /// <summary>
    /// Interaction logic for ActiveDirectoryGroupsListControl.xaml
    /// </summary>
    public partial class ActiveDirectoryGroupsListControl : UserControl
    {
        /// <summary>
        /// One comparer instance is shared by every sort this control applies, so it holds no
        /// state.
        /// </summary>
        System.Collections.IComparer activeDirectoryGroupComparer = new ActiveDirectoryGroupComparer();

        public ActiveDirectoryGroupsListControl()
        {
            InitializeComponent();
        }

        public void SetGroups(System.Collections.Generic.IList<AdGroupInfo> groupList)
        {
            DataContext = groupList;
            // The cast assumes the default view of the list is a ListCollectionView, which WPF
            // creates for IList sources. CustomSort only exists on that type.
            System.Windows.Data.ListCollectionView listCollectionView = (System.Windows.Data.ListCollectionView)(System.Windows.Data.CollectionViewSource.GetDefaultView(groupList));
            listCollectionView.CustomSort = activeDirectoryGroupComparer;
        }
    }

    /// <summary>
    /// Wrapper around StringUtils.CompareCaseSensitive that implements IComparer,
    /// such that it can be passed to ListCollectionView.CustomSort.
    /// </summary>
    public class ActiveDirectoryGroupComparer : System.Collections.IComparer
    {
        /// <summary>
        /// Orders by CN, then OU, then DC, using a case-sensitive comparison. Both arguments must
        /// be AdGroupInfo, or the cast throws.
        /// </summary>
        public int Compare(object x, object y)
        {
            int result = StringUtils.CompareCaseSensitive(((AdGroupInfo)x).CN, ((AdGroupInfo)y).CN);
            if (result != 0) return result;
            result = StringUtils.CompareCaseSensitive(((AdGroupInfo)x).OU, ((AdGroupInfo)y).OU);
            if (result != 0) return result;
            result = StringUtils.CompareCaseSensitive(((AdGroupInfo)x).DC, ((AdGroupInfo)y).DC);
            return result;
        }
    }
}
