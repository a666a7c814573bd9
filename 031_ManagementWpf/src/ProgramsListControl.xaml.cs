/*
 * Shows a machine's installed-program list and its antivirus, antispyware and firewall product
 * names. SetMachineInventory keeps the raw AddRemovePrograms array, then binds a filtered and
 * sorted copy to the list. The Updates checkbox later rebuilds the list from that stored array,
 * with or without child entries. SetSecurityProducts turns each product list into comma-separated
 * text, or a fixed placeholder when nothing is reported.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;
using System;

namespace Management.Wpf
{

    public static partial class ProgramsListControlExtensions
    {
        /// <summary>
        /// Returns true only for a list holding exactly one null element. An empty list (Count 0)
        /// returns false, so callers show it as a joined, empty string.
        /// </summary>
        public static bool IsEmpty<T>(this IList<T> list) where T : class
        {
            if (list.Count == 1 && list[0] == null)
            {
                return true;
            }

            return false;
        }

    }

    public partial class ProgramsListControl : UserControl, IProgramListControl
    {
        /// <summary>
        /// Placeholder shown for any security category with no products.
        /// </summary>
        private const string NotInstalled = "Not detected";
        private MachineInventory machineInventory;
        private SecurityProducts securityProducts;
        /// <summary>
        /// Unfiltered program array kept so the Updates toggle can refilter without a new
        /// inventory.
        /// </summary>
        private AddRemoveProgram[] addRemovePrograms;

        public ProgramsListControl()
        {
            InitializeComponent();
        }

        public bool Selectable
        {
            get { return this.ProgramFilesList.IsHitTestVisible; }
            set { this.ProgramFilesList.IsHitTestVisible = value; }
        }

        public MachineInventory GetMachineInventory()
        {
            return this.machineInventory;
        }

        public void SetMachineInventory(MachineInventory inv)
        {
            // A null inventory or program array leaves the previous list and state untouched. This
            // also ensures the stored array is non-null whenever Updates_Click uses it.
            if (inv == null || inv.AddRemovePrograms == null)
            {
                return;
            }
            this.machineInventory = inv;
            this.addRemovePrograms = inv.AddRemovePrograms;
            var list = CreateAddRemovePrograms(addRemovePrograms);
            list.Sort(new ProgramFilesSorter());
            ProgramFilesList.DataContext = list;
        }

        public SecurityProducts GetSecurityProducts()
        {
            return this.securityProducts;
        }

        public void SetSecurityProducts(SecurityProducts products)
        {
            this.securityProducts = products;
            AntiVirus_Text.Text = AntiVirusInstalled(products);
            AntiSpyware_Text.Text = AntiSpywareInstalled(products);
            Firewall_Text.Text = FirewallInstalled(products);
        }

        /// <summary>
        /// Hides the three product rows by setting their heights to zero instead of removing them,
        /// so showing them again restores Auto sizing.
        /// </summary>
        public void ShowSecurityProducts(bool show)
        {
            GridLength newValue = show ? GridLength.Auto : new GridLength(0);
            AntivirusProduct.Height = newValue;
            AntispywareProduct.Height = newValue;
            FirewallProduct.Height = newValue;
        }

        private static string AntiVirusInstalled(SecurityProducts products)
        {
            // A null products object or a single-null list gives the placeholder; otherwise the
            // names are joined.
            if (products == null || products.AntiVirusProduct.IsEmpty())
            {
                return NotInstalled;
            }
            else
            {
                return BuildListOfProducts(products.AntiVirusProduct);
            }
        }

        private static string AntiSpywareInstalled(SecurityProducts products)
        {
            if (products == null || products.AntiSpywareProduct.IsEmpty())
            {
                return NotInstalled;
            }
            else
            {
                return BuildListOfProducts(products.AntiSpywareProduct);
            }
        }

        private static string FirewallInstalled(SecurityProducts products)
        {
            if (products == null || products.FirewallProduct.IsEmpty())
            {
                return NotInstalled;
            }
            else
            {
                return BuildListOfProducts(products.FirewallProduct);
            }
        }

        /// <summary>
        /// Joins names with a comma and space, e.g. {"A", "B"} gives "A, B".
        /// </summary>
        private static string BuildListOfProducts(IEnumerable<string> productLine)
        {
            var list = new List<string>(productLine);
            return string.Join(", ", list.ToArray());
        }

        private static List<AddRemoveProgram> CreateAddRemovePrograms(IEnumerable<AddRemoveProgram> programs)
        {
            if (programs != null)
            {
                // Keeps entries with a display name that are not flagged SystemComponent 1 and
                // have no ParentKeyName, so child entries are hidden.
                return programs.Where(program => !string.IsNullOrEmpty(program.DisplayName) &&
                                                 program.SystemComponent != 1 &&
                                                 string.IsNullOrEmpty(program.ParentKeyName)).ToList();
            }
            return null;
        }

        private static List<AddRemoveProgram> CreateAddRemoveProgramsWithUpdates(IEnumerable<AddRemoveProgram> programs)
        {
            if (programs != null)
            {
                // Same filter, but child entries with a ParentKeyName are kept.
                return programs.Where(program => !string.IsNullOrEmpty(program.DisplayName) &&
                                                 program.SystemComponent != 1).ToList();
            }
            return null;
        }
        private void Updates_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to rebuild before an inventory has been set.
            if (this.addRemovePrograms == null)
            {
                    return;
            }
            var showUpdates = Updates.IsChecked.GetValueOrDefault() && Updates.IsChecked.HasValue;
            var list = showUpdates ? CreateAddRemoveProgramsWithUpdates(addRemovePrograms) : CreateAddRemovePrograms(addRemovePrograms);
            // Both filters return non-null here because the stored array is non-null, so sorting
            // is safe. The list is resorted because a new one was built.
            list.Sort(new ProgramFilesSorter());
            this.ProgramFilesList.DataContext = list;
            // Returns to the top, since the old scroll offset belongs to the previous list.
            ScrollUtils.ScrollToTop(ProgramFilesList);
        }

    }
}
