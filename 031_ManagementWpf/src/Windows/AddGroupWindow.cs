using Management.ClientCommon.Windows;
using Ralsalia.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Asks for the name of a directory group to add to a role: the one-field dialog, whose text is
    /// the group name.
    /// </summary>
    public class AddGroupWindow : SimpleFieldWindow, IAddGroupWindow
    {
        public AddGroupWindow()
            : base(ManagementStrings.AddAGroup(), ManagementStrings.AddAGroup(), ManagementStrings.AdGroup() + ":", null, 256)
        {
        }

        public string GroupName
        {
            get { return TextField; }
            set { TextField = value; }
        }
    }
}
