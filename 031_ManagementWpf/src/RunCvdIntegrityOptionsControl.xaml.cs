/*
 * Lets the user pick a CvdIntegrityMode from checkable controls inside a titled group. Init sets
 * the group header, and RestoreMode reads the current choice.
 */
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    public partial class RunCvdIntegrityOptionsControl : UserControl, IRunCvdIntegrityOptionsControl
    {
        public RunCvdIntegrityOptionsControl()
        {
            InitializeComponent();
        }

        public void Init(string title)
        {
            cvdIntegrityOptionsGroup.Header = title;
        }

        public CvdIntegrityMode RestoreMode
        {
            get
            {
                // A null IsChecked counts as unchecked. CheckOnly is tested first, so it wins if
                // both controls are checked.
                if (CheckOnlyBut.IsChecked.HasValue && CheckOnlyBut.IsChecked.Value)
                    return CvdIntegrityMode.CheckOnly;
                if (FixForRestoreBut.IsChecked.HasValue && FixForRestoreBut.IsChecked.Value)
                    return CvdIntegrityMode.FixForRestore;

                // Any state where neither control is checked falls back to FixForUpload.
                return CvdIntegrityMode.FixForUpload;
            }
        }
    }
}
