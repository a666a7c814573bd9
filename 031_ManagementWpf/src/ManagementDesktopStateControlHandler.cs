/*
 * Builds a combo-box filter input over desktop states. The constructor reads every public static
 * field of DesktopState into a map from ContainerServiceStatusInfo to a display string. The combo
 * is filled from that map's strings the first time InputControl is read. Value turns the selected
 * string back into a value through Parse, or selects the string mapped to a given status.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon.Controls;
using System.Windows.Controls;
using Ralsalia.Common.SerializedObjects;
using System.Reflection;
using Ralsalia.Common.Resources;

namespace Management.Wpf
{
    public abstract class ManagementDesktopStateControlHandler : FilterControlHandlerBase
    {
        /// <summary>
        /// Created once and reused; InputControl fills it with items lazily.
        /// </summary>
        ComboBox combo = new ComboBox();
        /// <summary>
        /// Each status, a state plus an optional VerifyingDownload flag, maps to its display
        /// string; the strings become the combo items, and the Value setter looks them up here.
        /// </summary>
        Dictionary<ContainerServiceStatusInfo, string> statusToString = new Dictionary<ContainerServiceStatusInfo, string>();

        protected ManagementDesktopStateControlHandler()
        {
            InitDictionaries();
        }

        private void InitDictionaries()
        {
            foreach (FieldInfo info in typeof(DesktopState).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                // The raw constant is converted to int through its string form and cast back, so
                // each field yields the DesktopState it declares.
                int val = int.Parse(info.GetRawConstantValue().ToString());
                DesktopState state = (DesktopState)val;
                switch (state)
                {
                    // These bits are parts of other states and are left out of the filter entirely, as in the
                    // desktop state input parser.
                    case DesktopState.Initializing:
                    case DesktopState.Finalizing:
                    case DesktopState.Action:
                        continue;
                    // Streaming and download states get two entries: one with VerifyingDownload set, then the
                    // plain one added below after the break.
                    case DesktopState.Streaming:
                    case DesktopState.DownloadImage:
                        {
                            string statusString = DesktopStateString.GetDesktopStateString(state, true);
                            ContainerServiceStatusInfo status = new ContainerServiceStatusInfo() { State = (int)state, VerifyingDownload = true };
                            statusToString.Add(status, statusString);
                        }
                        break;
                }
                // Every state not skipped above reaches this point, so Streaming and DownloadImage
                // end with both the verifying entry and this plain one.
                string statusStr = DesktopStateString.GetDesktopStateString(state);
                ContainerServiceStatusInfo stat = new ContainerServiceStatusInfo() { State = (int)state };
                statusToString.Add(stat, statusStr);
            }
        }

        public override Control InputControl
        {
            get
            {
                // Items are added only while the combo is empty, so later calls return the same
                // populated control without adding duplicates.
                if (combo.Items.Count == 0)
                {
                    foreach (string status in statusToString.Values)
                    {
                        combo.Items.Add(status);
                    }
                }
                return combo;
            }
        }

        public override object Value
        {
            get
            {
                if (combo.SelectedValue == null)
                {
                    return null;
                }
                else
                {
                    try
                    {
                        // Parse comes from the base handler; any exception it throws yields null,
                        // the same as having no selection.
                        return Parse((string)combo.SelectedValue);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
            set
            {
                ((ComboBox)InputControl).SelectedValue = "";
                // Reading InputControl on the line above ensures the items exist before selecting;
                // a value with no matching key in statusToString makes the indexer throw
                // KeyNotFoundException.
                combo.SelectedItem = statusToString[(ContainerServiceStatusInfo)value];
            }
        }
    }
}
