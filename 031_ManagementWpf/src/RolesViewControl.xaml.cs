/*
 * Shows a grid of permission checkboxes, with one column per role and one row per permission,
 * grouped under collapsible group headers, and lets the host read and change role permissions
 * through it. The constructor fills the fixed group-to-permission map and draws an empty table.
 * Assigning Roles rebuilds the whole grid through LoadPermissionTable, which first tears down the
 * previous grid with ClearGrid. Each checkbox carries a RolePermission tag, so a change writes
 * straight into that role's PermissionsList and then raises PermissionChanged. The checkBoxes map,
 * filled during the rebuild, lets SetPermission reach a cell by role and permission name, and F5
 * raises OnRefresh.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Ralsalia.Management.Common.DisplayEnum;

namespace Management.Wpf
{
    public partial class RolesViewControl : IRolesViewControl
    {
        /// <summary>
        /// Maps each group caption to the permission names shown under it; filled once by
        /// InitPermissions and read on every rebuild.
        /// </summary>
        private readonly Dictionary<string, string[]> permissions = new Dictionary<string, string[]>();
        /// <summary>
        /// Turns a permission name into the text shown in its row label.
        /// </summary>
        private readonly RalsaliaPermissionsStringEnum permissionsStrings = new RalsaliaPermissionsStringEnum();
        private readonly SolidColorBrush labelsForground = new SolidColorBrush(Color.FromRgb(1, 37, 70));

        /// <summary>
        /// Holds the last list given to Roles; the getter returns this reference, not the array
        /// copy used to build the grid.
        /// </summary>
        private IList<RoleInfo> rolesList;
        private readonly ToolbarControl toolbarControl;
        /// <summary>
        /// Looks up a checkbox by role, then by permission name; rebuilt by LoadPermissionTable and
        /// emptied by ClearGrid.
        /// </summary>
        private readonly Dictionary<RoleInfo,Dictionary<string,CheckBox>> checkBoxes = new Dictionary<RoleInfo, Dictionary<string, CheckBox>>(); 
        /// <summary>
        /// Read only while checkboxes are created, so a change takes effect on the next rebuild.
        /// </summary>
        private bool editMode;

        public RolesViewControl()
            : base()
        {
            InitializeComponent();
            toolbarControl = new ToolbarControl(Toolbar, (Style) FindResource("Toolbar_icons_but"));
            Title__TextBlock__Event_Table.Text = ManagementStrings.UsersAndRoles();
            // Must run before LoadPermissionTable, which needs the permissions map and
            // NumberOfRows.
            InitPermissions();
            // With no roles, the table shows only group headers and permission labels in a single
            // column.
            LoadPermissionTable(new RoleInfo[0]);
            mainControl.KeyDown += Keyboard_OnKeyDown;
        }


        /// <summary>
        /// Loads permission table
        /// </summary>
        /// <param name="roles">list of roles to display</param>
        private void SetRoles(ICollection<RoleInfo> roles)
        {
            // Copies the collection into an array so cells can be addressed by role index; index j
            // here becomes grid column j + 1.
            var tmp = new RoleInfo[roles.Count];
            var i = 0;
            foreach (var role in roles)
            {
                tmp[i++] = role;
            }
            LoadPermissionTable(tmp);
        }


        private void LoadPermissionTable(RoleInfo[] roles)
        {

            // Detaches handlers and removes all old cells, so a rebuild never stacks a new table
            // on top of the old one.
            ClearGrid();
            var roleNumber = roles.Length;

            // Creates one more column than there are roles, because column 0 holds permission
            // names. Only that column is fixed at 200; role columns keep the default star width
            // and share the rest. RoleNamesGrid gets matching columns so the headers line up with
            // the checkboxes.
            for (int i = 0; i <= roleNumber; i++)
            {
                var mainK = new ColumnDefinition();
                var roleK = new ColumnDefinition();

                if (i == 0)
                {
                    mainK.Width = new GridLength(200);
                    roleK.Width = new GridLength(200);
                }

                MainGrid.ColumnDefinitions.Add(mainK);
                RoleNamesGrid.ColumnDefinitions.Add(roleK);
            }

            // Rows are auto-sized, so permission rows whose cells are hidden shrink away when
            // their group is folded.
            for (int i = 0; i < NumberOfRows; i++)
            {
                var mainR = new RowDefinition {Height = GridLength.Auto};
                MainGrid.RowDefinitions.Add(mainR);
            }

            // Role headers start at column 1, leaving column 0 empty above the permission names.
            var n = 1;
            foreach (var role in roles)
            {
                var label = GetRoleLabel(role);
                Grid.SetColumn(label, n++);
                RoleNamesGrid.Children.Add(label);
            }

            // Rows are handed out in sequence. With "Server Status" at row 0, its four permissions
            // take rows 1 to 4 and the next group starts at row 5. With two roles, each permission
            // row has a label in column 0 and checkboxes in columns 1 and 2.
            var rowIndex = 0;
            foreach (var permissionGroup in permissions.Keys)
            {
                ToggleButton toggleButton;
                var gridExpander = CreatePermissionGroupComponent(permissionGroup, out toggleButton);

                // One binding per group ties every label and checkbox in that group to its toggle
                // button, so unchecking the toggle hides the group's rows through the converter.
                Binding b = new Binding
                {
                    Source = toggleButton,
                    Path = new PropertyPath("IsChecked"),
                    Converter = new NullableBoolToVisibilityConverter(),
                    Mode = BindingMode.OneWay
                };

                Grid.SetRow(gridExpander, rowIndex++);
                Grid.SetColumn(gridExpander, 0);
                // The header spans the name column and every role column.
                Grid.SetColumnSpan(gridExpander, roleNumber+1);
                MainGrid.Children.Add(gridExpander);

                foreach (var permission in permissions[permissionGroup])
                {
                    var permissionName = permissionsStrings.ToString(permission);
                    // A left padding of 25 indents permission names under their group header.
                    var permissionLabel = new Label { Content = permissionName, Padding = new Thickness(25,5,5,5) };
                    permissionLabel.SetBinding(VisibilityProperty, b);
                    Grid.SetRow(permissionLabel, rowIndex);
                    Grid.SetColumn(permissionLabel, 0);
                    MainGrid.Children.Add(permissionLabel);

                    for (var j = 0; j < roleNumber; j++)
                    {
                        // The tag records which role and permission this cell edits. A cell is
                        // editable only when edit mode was on at build time and the role is not
                        // fixed.
                        var checkBox = new CheckBox
                                           {
                                               HorizontalAlignment = HorizontalAlignment.Center,
                                               VerticalAlignment= VerticalAlignment.Center,
                                               Tag = new RolePermission { Role = roles[j], PermissionName = permission },
                                               IsChecked = roles[j].PermissionsList.GetPermission(permission),
                                               IsEnabled = editMode && !roles[j].IsFixedRole,
                                               Style = (Style)FindResource("CheckBoxStyle")
                                           };
                        checkBox.SetBinding(VisibilityProperty, b);
                        // Both events go to one handler, which reads the new state from IsChecked.
                        checkBox.Checked += CheckboxChecked;
                        checkBox.Unchecked += CheckboxChecked;
                        Grid.SetRow(checkBox, rowIndex);
                        Grid.SetColumn(checkBox, j + 1);
                        MainGrid.Children.Add(checkBox);


                        Dictionary<string, CheckBox> rowCheckBoxes;
                        // The inner map is created on a role's first checkbox. Adding the same
                        // permission twice for one role, for example when a role equal to an
                        // earlier one is listed again, makes Add throw.
                        if (!checkBoxes.TryGetValue(roles[j], out rowCheckBoxes))
                        {
                            rowCheckBoxes = new Dictionary<string, CheckBox>();
                            checkBoxes.Add(roles[j], rowCheckBoxes);
                        }

                        rowCheckBoxes.Add(permission, checkBox);
                    }
                    rowIndex++;
                }
            }
        }

        /// <summary>
        /// Creates column header
        /// </summary>
        private Label GetRoleLabel(RoleInfo roleInfo)
        {
            // Builds a column header showing the role name in bold; the description becomes a
            // tooltip only when it is non-empty.
            var label = new Label
                            {
                                Content = roleInfo.Name,
                                FontSize = 14,
                                FontWeight = FontWeights.Bold,
                                Foreground = labelsForground,
                                HorizontalAlignment = HorizontalAlignment.Center
                            };

            var s = roleInfo.Description;
            if (!string.IsNullOrEmpty(s))
            {
                label.ToolTip = s;
            }
            return label;
        }

        private UIElement CreatePermissionGroupComponent(string permissionsGroup,out ToggleButton toggleButton)
        {

                // The group header is a button templated by the GridExpanderButton resource. It
                // holds a grid with the toggle in an auto-width column and the group caption
                // filling the rest.
                var hiddenButton = new Button
                                       {Template = (ControlTemplate) FindResource("GridExpanderButton")};
                var grid = new Grid();
                hiddenButton.Content = grid;

                 // Starts checked, so every group is expanded after a rebuild. It is handed back
                 // through the out parameter so the caller can bind the group's rows to it.
                 toggleButton = new ToggleButton
                                             {
                                                 Margin =  new Thickness(2, 4, 0, 0),
                                                 VerticalAlignment = VerticalAlignment.Top,
                                                 Style = (Style)FindResource("GridExpanderToggleButton"),
                                                 Foreground = new SolidColorBrush(Color.FromRgb(36, 46, 59)),
                                                 FontSize = 12,
                                                 Background = new SolidColorBrush(Color.FromRgb(0, 255, 255)),
                                                 BorderBrush = null,
                                                 IsChecked = true
                                             };

                var label = new Label {Content = permissionsGroup};

                grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
                grid.ColumnDefinitions.Add(new ColumnDefinition());

                Grid.SetColumn(toggleButton, 0);
                Grid.SetColumn(label, 1);

                grid.Children.Add(toggleButton);
                grid.Children.Add(label);

                return hiddenButton;
        }

        private void CheckboxChecked(object sender, RoutedEventArgs e)
        {
            // Shared by Checked and Unchecked of every cell, whether the change came from a click
            // or from SetPermission. Writes the new value into the role before notifying, so
            // PermissionChanged subscribers see the updated state.
            var checkbox = (CheckBox) e.Source;
            var rolePermission = (RolePermission) checkbox.Tag;

            rolePermission.SetPermission(checkbox.IsChecked.Value);
            NotifyChange(rolePermission.Role,rolePermission.PermissionName);
        }

        /// <summary>
        /// Cell tag linking a checkbox to the role and permission it edits.
        /// </summary>
        private class RolePermission
        {
            public RoleInfo Role { get; set; }

            public string PermissionName { get; set; }

            public void SetPermission(bool value)
            {
                // Writes to the same PermissionsList the checkbox's initial state was read from.
                Role.PermissionsList.SetPermission(PermissionName, value);
            }
        }


        /// <summary>
        /// Besides unhooking handlers, empties each inner map and the outer map, then every child,
        /// column and row of both grids, leaving them ready for LoadPermissionTable.
        /// </summary>
        private void ClearGrid()
        {
            //remove event handlers
            foreach (var dic in checkBoxes.Values)
            {
                foreach (var cb in dic.Values)
                {
                    cb.Checked -= CheckboxChecked;
                    cb.Unchecked -= CheckboxChecked;
                }
                dic.Clear();
            }

            checkBoxes.Clear();
            MainGrid.Children.Clear();
            MainGrid.ColumnDefinitions.Clear();
            MainGrid.RowDefinitions.Clear();

            RoleNamesGrid.Children.Clear();
            RoleNamesGrid.ColumnDefinitions.Clear();
        }

        private void InitPermissions()
        {
            // Each entry becomes one header row followed by one row per permission, in the
            // enumeration order of the map.
            permissions.Add("Server Status",new[]{"ViewDashboard","BasePermission","ListTasks","AdministerTasks"});
            permissions.Add("CVDs", new[] {"ListCvds", "SupportCvds", "AdministerCvds"});
            permissions.Add("Collections", new[] { "AdministerCollections", "AdministerCollectionCvds" });
            permissions.Add("Policies", new[] { "ListPolicies", "AdministerPolicies" });
            permissions.Add("Devices", new[] { "ListDevices", "SupportDevices", "AdministerDevices" });
            permissions.Add("Image Composer",new[]{"ListBaseImages","AdministerBaseImages","ListReferenceCvds","AdministerReferenceCvds","ListBiRules","AdministerBiRules"});
            permissions.Add("Driver Library",new[]{"ListDriverStore","AdministerDriverStore"});
            permissions.Add("Reports",new[]{"ListReports","AdministerReports"});
            permissions.Add("Logs",new[]{"ListEvents","AdministerEvents","ListTransactions","AdministerTransactions"});
            permissions.Add("Users and Roles",new[] { "ListSecurityRoles","AdministerSecurityRoles","AdministerSecurityGroups"});
            permissions.Add("Server Configuration",new[] { "ListLicense","AdministerLicense","ListMinimalSet","AdministerMinimalSet","WebAccessForCvds"});
            // Sets the grid row count to the 11 group headers here plus the count of
            // RalsaliaPermissions.PermissionsNames. The names listed above total 36.
            NumberOfRows = permissions.Keys.Count +  RalsaliaPermissions.PermissionsNames.Count;
        }

        private int NumberOfRows { get; set; }


        public event Action OnRefresh;

        public event Action OnCopy;

        /// <summary>
        /// Raises OnCopy only when a handler is attached.
        /// </summary>
        private void InvokeOnCopy()
        {
            if (OnCopy != null) OnCopy();
        }

        private void Keyboard_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F5) return;
            if(OnRefresh!=null) OnRefresh();
        }

        public string ViewName
        {
            // Replaces the title set by the constructor.
            set { Title__TextBlock__Event_Table.Text = value; }
        }

        /// <summary>
        /// Delegates to the ToolbarControl built over the Toolbar element in the constructor.
        /// </summary>
        public IButton AddToolbarButton(string name, ToolbarIcon icon, Action actionEventRaiser)
        {
            return toolbarControl.AddToolbarButton(name, icon, actionEventRaiser);
        }


        /// <summary>
        /// Same as the overload above, but the index chooses the button's position.
        /// </summary>
        public IButton AddToolbarButton(int index, string name, ToolbarIcon icon, Action actionEventRaiser)
        {
            return toolbarControl.AddToolbarButton(index, name, icon, actionEventRaiser);
        }

        public IList<RoleInfo> Roles
        {
            get
            {
                return rolesList;
            }
            set
            {
                // Assigning Roles always rebuilds the whole table, dropping all existing
                // checkboxes and any folded group state.
                rolesList = value;
                SetRoles(rolesList);
            }
        }

        public bool AllowEdit
        {
            get
            {
                return editMode;
            }
            // Existing checkboxes are left as they are; set this before assigning Roles to get
            // editable cells.
            set
            {
                editMode = value;
            }
        }

        public event Action<RoleInfo, string> PermissionChanged;

        public void SetPermission(RoleInfo role, string permissionName, bool value)
        {
           // Throws KeyNotFoundException if the role or permission has no cell in the current
           // table. Setting IsChecked to a new value fires the checkbox handler, which writes the
           // permission and raises PermissionChanged. Setting the same value raises nothing, and
           // the write below stores the value in either case.
           var checkbox = checkBoxes[role][permissionName];
           checkbox.IsChecked = value;
           var rolePermission =  (RolePermission) checkbox.Tag;
           rolePermission.SetPermission(value);
        }

        private void NotifyChange(RoleInfo role,string permissionName)
        {
            // Subscribers get the role and permission name but not the value; they read the new
            // state from the role.
            if(PermissionChanged!=null) PermissionChanged.Invoke(role,permissionName);
        }
    }
}
