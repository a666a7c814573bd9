/*
 * Lists all drivers in a plain multi-select list, newest import first, reusing the driver columns
 * and comparers from BaseDriverListView. OnInitialize sets the default sort before the base
 * initialization runs. It then builds a paging model over the server's driver query and returns a
 * generic SimpleListPresenter that drives the model with a timer.
 */
using System.Collections.Generic;

using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using Timer = System.Windows.Forms.Timer;

namespace Ralsalia.Management.ClientLogic.Views
{
	public class SimpleDriverListView : SimpleListView<DriverInfo>, ISimpleDriverListView
	{
		/// <summary>
		/// Seven columns, shown by default in this order.
		/// </summary>
		private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
		{
			new BaseDriverListView.ImportDateColumn(),
			new BaseDriverListView.ProviderColumn(),
			new BaseDriverListView.ClassNameColumn(),
			new BaseDriverListView.InfNameColumn(),
			new BaseDriverListView.VersionColumn(),
			new BaseDriverListView.DateColumn(),
			new BaseDriverListView.PlatformColumn()
		};

		protected override IList<ColumnInfo> DefaultColumns
		{
			get { return defaultColumns; }
		}

		public override IPresenter OnInitialize()
		{
			// Set before base.OnInitialize runs, so the base initialization already has the
			// import-date column and descending order.
			DefaultSortBy = new BaseDriverListView.ImportDateColumn().SortProperty;
			DefaultOrder = ElementsOrder.DESCENDING;
			base.OnInitialize();

			// Lets the user select several drivers at once.
			SetExtendedSelection();

			PagingModel<DriverInfo, DriverId> proxy =
				new PagingModel<DriverInfo, DriverId>(
					SnapIn.ManagementApi(
						ViewEnvironment.ServerIP).CreateDriversQuery(),
					PageProperties,
					new BaseDriverListView.DriverInfoIdentityComparer(),
					new BaseDriverListView.DriverInfoContentComparer(this),
					new BaseDriverListView.DriverIdentityExtractor(),
					new ReflectionObjectCopier<DriverInfo>());
			return new SimpleListPresenter<DriverInfo>(this, proxy, new Timer());
		}
	}
}
