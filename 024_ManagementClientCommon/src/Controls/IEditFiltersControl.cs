/*
 * Filter editor that Init sets up with filter rows and field names. RefreshFilterControlData
 * carries a field, a filter description and an object. SetData takes the same field and
 * description, plus data and a sender. FiltersChanged reports edits with a flag.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface IEditFiltersControl
    {
        void Init(FiltersControlRows filter, IDisplayEnum<int> filterFields);
        event Action<bool> FiltersChanged;
        event Action<ElementProperties, FilterDescription, object> RefreshFilterControlData;
        void ClearFilters();
        Boolean IsFiltered { get; }
        bool IsEnabled { get; set; }

        void Rebuild();

		bool ApplyFilters(bool rebuildView);
        void SetData(ElementProperties field, FilterDescription fd, object data, object sender);
    }
}
