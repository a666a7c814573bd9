/*
 * Shows a list of image layers sorted by AppLayersViewComparer. SetLayers binds the list as the
 * data context and attaches the comparer to the list's default collection view.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Data;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Management.Wpf {
    public partial class AppLayersViewControl {
        private readonly AppLayersViewComparer appLayerViewComparer = new AppLayersViewComparer();

        public AppLayersViewControl() {
            InitializeComponent();
        }

        public void SetLayers(IList<BaseImageInfo> layers) {
            DataContext = layers;
            // For an IList source, the default view WPF returns is a ListCollectionView, and that
            // type is what allows CustomSort to be set.
            var v = (ListCollectionView)CollectionViewSource.GetDefaultView(layers);
            v.CustomSort = appLayerViewComparer;
        }
    }

    public class AppLayersViewComparer : IComparer {
        public int Compare(object x, object y) {
            // Names are compared ordinally first. Only equal names fall through to the version,
            // which is compared as text.
            int first = string.CompareOrdinal(((BaseImageInfo)x).Name, ((BaseImageInfo)y).Name);
            if (first != 0) {
                return first;
            }
            return string.CompareOrdinal(((BaseImageInfo)x).BiIdentifier.Version.ToString(), ((BaseImageInfo)y).BiIdentifier.Version.ToString());
        }
    }
}
