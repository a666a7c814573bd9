/*
 * Ties the ElementProperties.ALARM_ID key and the name "id" to a NumericQueryFilter, which then
 * gets its own AlarmPageGetter.
 */
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.QueryProviders;

namespace Ralsalia.Server.Common.Filter
{
    #region Alarm query filters

    /// <summary>
    /// Attribute arguments must be compile-time constants, and this key is the same one passed to
    /// the base constructor below.
    /// </summary>
    [QueryFilterType(ElementProperties.ALARM_ID)]
    public class AlarmIdQueryFilter : NumericQueryFilter
    {
        public AlarmIdQueryFilter() : base("id", ElementProperties.ALARM_ID)
        {
            // The base constructor has already run at this point, so the getter receives a filter
            // that already holds its name and key.
            PageGetter = new AlarmPageGetter(this);
        }
    }
    #endregion
}
