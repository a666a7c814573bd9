using System.Collections.Generic;
using Ralsalia.Common;

namespace Management.ClientCommon {
    /// <summary>
    /// Sets up a list's column headers, sorting and clipboard copy.
    /// </summary>
    public interface IColumnManagement
    {
        /// <summary>
        /// This function inits the column header azth related actions as sorting and more.    
        /// </summary>        
        void Init(
            IList<ColumnInfo> columnInfos, 
            ElementProperties sortBy, 
            ElementsOrder order,
            bool reorderColumns);

        /// <summary>
        /// This method can be used to set a sort adorner that doesn't need a new sorting.
        /// (When coming back to a control, and we basically want it to look like we sorted it)
        /// </summary>   
        void SetNewSortAdorner(ElementProperties sortProperty, ElementsOrder order);

        /// <summary>
        /// Copies the items columns to clipboard. if items is empty or null it will not
        /// change the client's clipboard.
        /// </summary>
        /// <param name="items">The items to copy from</param>
        void CopyItemsToClipBoard(IList<object> items);
    }
}
