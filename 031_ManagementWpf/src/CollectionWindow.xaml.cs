/*
 * A dialog that hosts the collection control and turns its Add and Remove buttons on or off
 * through the constructor's manage flag. The OK button isn't a field set from XAML but is fetched
 * from the applied template in OnApplyTemplate, which also sets the title and description texts.
 * OkButton stays null until the template has been applied.
 */
namespace Management.Wpf
{
    #region Using Directives

    using System.Windows;
    using System.Windows.Controls;

    using Management.ClientCommon.Controls;
    using Management.ClientCommon.Windows;

    #endregion

    public partial class CollectionWindow : Window, ICollectionWindow
    {
        public ICollectionControl CollectionControl
        {
            get
            {
                return this.Control;
            }
        }

        private Button okButton;

        public CollectionWindow(bool manage)
        {
            this.InitializeComponent();
            this.Control.Manage = manage;
        }

        private void OkPressed(object sender, RoutedEventArgs e)
        {
            // DialogResult true lets a caller of ShowDialog tell that OK was pressed.
            this.DialogResult = true;
            this.Close();
        }

        public Button OkButton
        {
            get
            {
                return this.okButton;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.Title = this.Title;

            MirageResourceDictionary.SetWindowTitle(this.GetTemplateChild, Ralsalia.Common.ManagementStrings.ManageCollections());
            MirageResourceDictionary.SetDescription(this.GetTemplateChild,Ralsalia.Common.ManagementStrings.ChooseCollectionToAddRemoveTheCvdFrom());

            // The OK button exists only once the template is applied, so its Click handler is
            // attached here rather than in the constructor.
            this.okButton = MirageResourceDictionary.GetOkButton(this.GetTemplateChild);
            this.okButton.Click += this.OkPressed;
            this.okButton.IsEnabled = true;
        }
    }
}
