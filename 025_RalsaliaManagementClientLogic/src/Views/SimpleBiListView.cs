/*
 * Builds the base-image list view and a reflection-based object copier that several list views
 * share. On initialization the view sets its default sort to the ID column and runs the base
 * initialization. It then builds a PagingModel keyed by int that pulls pages from the management
 * API's BI query for the current server. The model uses identity and content comparers, an
 * identity extractor and the copier to update items. The model goes to a SimpleBiListPresenter
 * together with a new WinForms timer, and derived views set their filter before calling into this
 * method.
 */
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class ReflectionObjectCopier<T> : IObjectCopier<T>
    {
        /// <summary>
        /// The lookup runs once per closed generic type, because a generic class keeps a separate
        /// copy of its static fields for each T; Type.GetProperties returns only public properties.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo[] properties = typeof(T).GetProperties();

        /// <summary>
        /// Copies src into dst one property at a time; values are assigned as they are, so
        /// reference-typed properties end up shared between the two objects rather than cloned.
        /// </summary>
        public void CopyProperties(T src, T dst)
        {
            foreach (var property in properties)
            {
                // An exception from one property, such as SetValue on a property without a setter,
                // skips only that property, and the loop goes on with the rest.
                try
                {
                    var value = property.GetValue(src, null);
                    property.SetValue(dst, value, null);
                }
                catch
                {
                    //swallow if there is any issue copying property
                }
            }
        }
    }

    public class SimpleBiListView : SimpleListView<BaseImageInfo>, ISimpleBIListView
    {
        /// <summary>
        /// Column set and widths used as this view's defaults; the field initializer creates them
        /// once per view instance.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns =
            new List<ColumnInfo>
                {
                    new LayerListView.IdColumn()
                        {
                            Size = 50,
                        },
                    new LayerListView.VersionColumn()
                        {
                            Size = 80
                        },
                    new LayerListView.NameColumn()
                        {
                            Size = 150
                        },
                    new LayerListView.DescriptionColumn()
                        {
                            Size = 150
                        },
                    new LayerListView.DateColumn()
                        {
                            Size = 120
                        },
                    new LayerListView.MachineOsNameColumn()
                        {
                            Size = 80
                        },
                    new LayerListView.OsLicenseColumn(true)
                        {
                            Size = 80
                        },
                    new LayerListView.MachineVendorNameColumn()
                        {
                            Size = 150
                        },
                    new LayerListView.LaptopColumn()
                        {
                            Size = 100
                        }
                };

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        public override IPresenter OnInitialize()
        {
            // A column instance is created only to read its sort property, and the sort is set
            // before the base call.
            DefaultSortBy = new LayerListView.IdColumn().SortProperty;
            // The base result is discarded in favour of the presenter returned below, and
            // PageProperties is read only after this call.
            base.OnInitialize();
            var pagingManager = new PagingModel<BaseImageInfo, int>(SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateBIQuery(), PageProperties,
                                                                               new LayerListView.BIInfoIdentityComparer(),
                                                                               new LayerListView.BIInfoContentComparer(this),
                                                                               new BiIdentityExtractor(),
                                                                               new ReflectionObjectCopier<BaseImageInfo>());
            return new SimpleBiListPresenter(this, pagingManager, new System.Windows.Forms.Timer());
        }
    }
}
