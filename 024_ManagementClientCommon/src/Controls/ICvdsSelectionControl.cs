/*
 * View for building a CVD selection. Add, remove and clear arrive as button events, and the
 * presenter sets whether each button is enabled. The presenter changes the list through AddCvds,
 * Remove and Clear. Values and SelectionCvds both return CVD lists to be read back, and Empty is a
 * read-only flag.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface ICvdsSelectionControl
    {
        event Action AddCvdsToSelectionClick;
        event Action AddCollectionCvdsToSelectionClick;
        event Action ClearCvdSelectionClick;
        event Action RemoveCvdsFromSelectionClick;

        event Action ShowCollectionsTabFirstTime;

        event Action ExportProgramFilesDiffClick;

        event Action ValuesChanged;
        event Action ValuesSelectionChanged;

        IDataListContainerControl GetCvdListViewControl { get; }

        IDataListContainerControl GetCollectionsListViewControl { get; }

        bool AddCvdsButtonEnable { set; }

        bool RemoveCvdsButtonEnable { set; }

        bool ClearCvdsButtonEnable { set; }

        bool ProgramFilesDiffButtonEnable { set; }

        void AddCvds(IList<ManagementCvdInfo> cvds);

        void Remove(IList<ManagementCvdInfo> cvds);

        void Clear();

        IList<ManagementCvdInfo> SelectionCvds { get; }

        IList<ManagementCvdInfo> Values { get; }

        bool Empty { get; }

        void ShowProgramFilesDiffButton(bool show);

        /// <summary>
        /// HideCvdCollections takes a flag, so the same call both hides and shows the collections
        /// part.
        /// </summary>
        void HideCvdCollections(bool hide);

        string Warning { set; }

        void InitColumns();
    }
}
