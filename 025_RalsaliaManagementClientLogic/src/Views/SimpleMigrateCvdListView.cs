/*
 * Narrows the CVD list to CVDs that match a set of OS versions for migration, by replacing
 * DefaultApplicationFilter with an OS filter before the base initialization runs.
 */
using Management.ClientCommon.Presenters;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleMigrateCvdListView : SimpleCvdListView
    {
        public override IPresenter OnInitialize()
        {
            DefaultApplicationFilter = CreateFilterForMigration();
            // The filter is assigned first so that it is in place during base initialization.
            return base.OnInitialize();
        }

        /// <summary>
        /// Builds an Or of six equality tests on CVD_OS_VERSION, one for each named constant, so a
        /// CVD passes when its OS version value matches any one of them; any other value is
        /// filtered out.
        /// </summary>
        private static FilterExpression CreateFilterForMigration()
        {
            const int WinXP32OsName = 3;
            const int WinXP64OsName = 8;
            const int Win7x32OsName = 4;
            const int Win7x64OsName = 5;
            const int Win81x32OsName = 1;
            const int Win81x64OsName = 2;

            var filterByOs = FilterExpressions.Or(
                (new FilterDescription(ElementProperties.CVD_OS_VERSION, QueryFilterOperator.Eq, WinXP32OsName)),
                (new FilterDescription(ElementProperties.CVD_OS_VERSION, QueryFilterOperator.Eq, WinXP64OsName)),
                (new FilterDescription(ElementProperties.CVD_OS_VERSION, QueryFilterOperator.Eq, Win7x32OsName)),
                (new FilterDescription(ElementProperties.CVD_OS_VERSION, QueryFilterOperator.Eq, Win7x64OsName)),
                (new FilterDescription(ElementProperties.CVD_OS_VERSION, QueryFilterOperator.Eq, Win81x32OsName)),
                (new FilterDescription(ElementProperties.CVD_OS_VERSION, QueryFilterOperator.Eq, Win81x64OsName))
                );
            return filterByOs;
        }
    }
}
