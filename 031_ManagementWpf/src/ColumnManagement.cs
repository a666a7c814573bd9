/*
 * Builds and maintains the columns of a WPF GridView from a list of ColumnInfo descriptions,
 * keeping that list, the visible header order, a header context menu of visibility check boxes and
 * a sort-direction triangle in step. Init must run first: it clears the columns, stores the list,
 * optionally builds the chooser menu, adds a column per visible entry and places the initial sort
 * marker. After that, user actions come back in through handlers: a header drag is mirrored into
 * the stored list, a chooser check box inserts or removes a column, a resize writes the width into
 * the ColumnInfo, and a sortable header click moves the marker and raises OnSortClick. The
 * converters at the end feed the cell templates by handing each row item to its ColumnInfo.
 */
namespace Management.Wpf
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Management.ClientCommon;
    using Ralsalia.Common;
    using Binding = System.Windows.Data.Binding;
    using Clipboard = System.Windows.Clipboard;
    using IValueConverter = System.Windows.Data.IValueConverter;
    using Point = System.Windows.Point;

    /// <summary>
    /// Every header created here carries its ColumnInfo in Tag, and the handlers below cast it
    /// back, so the header Tag is the link between the visual column and its description.
    /// </summary>
    public class ColumnManagement : IColumnManagement
    {
        #region Fields

        /// <summary>
        /// Column collection of the host view, passed in by the caller; this class clears, inserts
        /// and removes its entries and listens to its change notifications.
        /// </summary>
        private readonly GridViewColumnCollection listViewColumns;
        /// <summary>
        /// One menu instance shared by every header when reordering is on; BuildColumnChooser
        /// refills its items in place, so headers keep pointing at the same menu.
        /// </summary>
        private readonly ContextMenu columnHeaderContextMenu = new ContextMenu();

        /// <summary>
        /// Full ordered list of columns, hidden ones included, and the same list object passed to
        /// Init, so changes to Visible, Size and order are seen by the caller. Its order decides
        /// where a re-shown column is inserted.
        /// </summary>
        private IList<ColumnInfo> allColumns;
        /// <summary>
        /// Header that carries the sort marker, paired with currentAdorner below;
        /// RemoveCurrentSortAdorner and SortClick read the two together.
        /// </summary>
        private GridViewColumnHeader currentSortColumn;
        private SortAdorner currentAdorner;

        #endregion

        #region Constructor/Destructor

        public ColumnManagement( GridViewColumnCollection columns )
        {
            this.listViewColumns = columns;
            // Handles later changes to the collection; only header moves are acted upon.
            columns.CollectionChanged += this.ColumnsChanged;
        }
        #endregion

        #region properties

        public ContextMenu ContextMenu
        {
            get
            {
                return this.columnHeaderContextMenu;
            }
        }

        #endregion

        #region Events

        private void ColumnsChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            // Only header drags (Move) are mirrored; the Add, Remove and Reset notifications
            // raised by this class's own Insert, Remove and Clear calls fall through here and
            // leave allColumns alone.
            if( e.Action != NotifyCollectionChangedAction.Move )
            {
                return;
            }

            GridViewColumn movedColumn = (GridViewColumn) e.NewItems[0];
            ColumnInfo columnInfo = (ColumnInfo) ( (GridViewColumnHeader) movedColumn.Header ).Tag;

            // The entry is taken out and put back right after the column now to its left, which
            // keeps hidden entries in place. Example: allColumns A, B(hidden), C, D with visible
            // A, C, D; dragging D to index 1 removes D, finds A at 0 and inserts at 1, giving A,
            // D, B, C.
            this.allColumns.Remove( columnInfo );

            if ( e.NewStartingIndex == 0 )
            {
                this.allColumns.Insert( 0, columnInfo );
            }
            else
            {
                // The column immediately left of the new position serves as the anchor in
                // allColumns.
                ColumnInfo nextColumnInfo = (ColumnInfo) ( (GridViewColumnHeader) this.listViewColumns[e.NewStartingIndex - 1].Header ).Tag;

                int indexAllColumns = this.allColumns.IndexOf( nextColumnInfo );

                this.allColumns.Insert( indexAllColumns + 1, columnInfo );
            }

            // Rebuilding the chooser makes the menu order follow the new column order.
            this.BuildColumnChooser( this.allColumns );
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Resets the view from columnInfos. sortBy and order pick the initial marker, and
        /// reorderColumns decides whether the headers get the chooser menu. The columns must exist
        /// before InitializeSortAdorner runs, because it scans listViewColumns.
        /// </summary>
        public void Init( IList<ColumnInfo> columnInfos, ElementProperties sortBy, ElementsOrder order, bool reorderColumns )
        {
            // Clearing first makes a repeated Init replace the column set instead of appending to
            // it; the resulting Reset notification is ignored by ColumnsChanged.
            this.listViewColumns.Clear();

            // Without reordering, no chooser is built and headers get no context menu. The
            // list is still kept so header drags are mirrored in allColumns.
            this.allColumns = columnInfos;
            if ( reorderColumns )
            {
                this.BuildColumnChooser( columnInfos );
            }

            // Each column is appended at the current count, so visible columns keep the order of
            // columnInfos and hidden entries are skipped inside AddColumn.
            foreach( ColumnInfo columnInfo in columnInfos )
            {
                this.AddColumn( columnInfo, reorderColumns );
            }

            // If no visible sortable column matches sortBy, no marker is placed.
            this.InitializeSortAdorner( sortBy, order );
        }

        #endregion

        #region private Functions

        /// <summary>
        /// Creates one menu entry per ColumnInfo, hidden ones included, in list order, followed by
        /// a restore entry. Clearing the items first lets this run again after every header move.
        /// </summary>
        private void BuildColumnChooser( IList<ColumnInfo> columnInfos )
        {
            this.allColumns = columnInfos;

            this.columnHeaderContextMenu.Items.Clear();

            foreach( ColumnInfo columnInfo in columnInfos )
            {
                CheckBox checkBox = new CheckBox();
                // The Checked and Unchecked handlers are attached only after IsChecked is set, so
                // building the menu does not itself add or remove columns.
                checkBox.IsChecked = columnInfo.Visible;
                // Tag links the box to its ColumnInfo for CheckBoxCheck and CheckBoxUncheck.
                checkBox.Tag = columnInfo;
                checkBox.Padding = new Thickness( 0, 0, 5, 0 );
                checkBox.VerticalAlignment = VerticalAlignment.Center;
                checkBox.Checked += this.CheckBoxCheck;
                checkBox.Unchecked += this.CheckBoxUncheck;

                StackPanel panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Children.Add( checkBox );

                TextBlock text = new TextBlock();
                text.Text = columnInfo.DisplayName;
                text.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add( text );
                text.MouseUp +=
                    ( s, e ) =>
                    {
                        // Clicking the label toggles the box: true becomes false and false becomes
                        // true, while a null state stays null. The mouse event is then marked
                        // handled.
                        checkBox.IsChecked = checkBox.IsChecked != null ? !checkBox.IsChecked : (bool?) null;
                        e.Handled = true;
                    };

                MenuItem columnMenuItem = new MenuItem();
                // Keeps the menu open after a click so several columns can be toggled in one
                // visit.
                columnMenuItem.StaysOpenOnClick = true;
                columnMenuItem.Header = panel;
                columnMenuItem.Tag = columnInfo;
                // When the menu item itself is clicked, ColumnChecked flips the same check box,
                // which in turn fires the box's Checked or Unchecked handler.
                columnMenuItem.Click += ColumnChecked;

                this.columnHeaderContextMenu.Items.Add( columnMenuItem );
            }

            {
                // The restore entry only raises RevertToDefaultColumns; this class changes no
                // columns here, and the subscriber decides what "default" means.
                MenuItem revert = new MenuItem();
                TextBlock text = new TextBlock();
                text.Text = "Restore Default Columns";
                text.FontWeight = FontWeights.Bold;
                revert.Header = text;
                revert.Click += ( sender, args ) => RevertToDefaultItemClick();
                this.columnHeaderContextMenu.Items.Add( revert );
            }
        }

        private void RevertToDefaultItemClick()
        {
            this.InvokeRevertToDefaultColumns();
        }

        /// <summary>
        /// Raised without arguments when the restore entry is clicked.
        /// </summary>
        public event Action RevertToDefaultColumns;

        private void InvokeRevertToDefaultColumns()
        {
            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the call cannot leave a null to invoke.
            Action action = this.RevertToDefaultColumns;
            if ( action != null )
            { 
                action();
            }
        }

        private void AddColumn( ColumnInfo columnInfo, bool reorderColumns )
        {
            // Appends after the current last column.
            this.AddColumn( columnInfo, this.listViewColumns.Count, reorderColumns );
        }

        /// <summary>
        /// Inserts a column for columnInfo at index. Hidden entries are ignored, so callers must
        /// set Visible first, as CheckBoxCheck does. The header stores the ColumnInfo in Tag.
        /// </summary>
        private void AddColumn( ColumnInfo columnInfo, int index, bool reorderColumns )
        {
            if ( !columnInfo.Visible )
            {
                return;
            }

            TextBlock textBlock = new TextBlock();
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            textBlock.Text = columnInfo.DisplayName;
            // With hit testing off, clicks land on the header itself, so the header is the sender
            // that SortClick and SizeChanged cast.
            textBlock.IsHitTestVisible = false;

            GridViewColumnHeader columnHeader = new GridViewColumnHeader();
            columnHeader.Content = textBlock;
            columnHeader.Tag = columnInfo;

            // With a DisplayIcon, a 13x13 image replaces the text as the header content and the
            // name moves into the tooltip. The string may be a relative or absolute URI.
            if ( !string.IsNullOrEmpty( columnInfo.DisplayIcon ) )
            {
                Image image = new Image();
                image.Source = new BitmapImage( new Uri( columnInfo.DisplayIcon, UriKind.RelativeOrAbsolute ) );
                image.MaxHeight = 13;
                image.MaxWidth = 13;
                image.IsHitTestVisible = false;
                columnHeader.Content = image;
                columnHeader.ToolTip = columnInfo.DisplayName;
            }

            // Without reordering, the headers get no menu, so the chooser cannot be opened from
            // them.
            if ( reorderColumns )
            {
                columnHeader.ContextMenu = this.columnHeaderContextMenu;
            }

            // Non-sortable headers get no click handler, so clicking them never moves the marker.
            if ( columnInfo.Sortable )
            {
                columnHeader.Click += this.SortClick;
            }

            // Width changes are written back into ColumnInfo.Size by SizeChanged.
            columnHeader.SizeChanged += SizeChanged;

            GridViewColumn column = new GridViewColumn();
            column.Header = columnHeader;

            // ColumnType picks the cell template; any type not listed falls back to plain text.
            switch ( columnInfo.ColumnType )
            {
                case ColumnType.ProgressBar:
                    column.CellTemplate = InitProgressBarTemplate( columnInfo );
                    break;

                case ColumnType.Icon:
                    column.CellTemplate = InitIconTemplate( columnInfo );
                    break;

                case ColumnType.IconWithText:
                    column.CellTemplate = InitIconWithTextTemplate( columnInfo );
                    break;

                case ColumnType.CheckBox:
                    column.CellTemplate = InitCheckBoxTemplate( columnInfo );
                    break;
                default:
                    column.CellTemplate = InitTextTemplate( columnInfo );
                    break;
            }

            // A size of zero or less leaves the column's width at its default automatic value.
            if ( columnInfo.Size > 0 )
            {
                column.Width = columnInfo.Size;
            }

            // Insert raises an Add notification, not a Move, so ColumnsChanged does not react to
            // it.
            this.listViewColumns.Insert( index, column );
        }

        /// <summary>
        /// The binding has no path, so the converter receives the whole row item and asks the
        /// ColumnInfo for the display string; long text is cut with an ellipsis.
        /// </summary>
        private static DataTemplate InitTextTemplate( ColumnInfo columnInfo )
        {
            DataTemplate template = new DataTemplate();

            FrameworkElementFactory textBlock = new FrameworkElementFactory( typeof(TextBlock) );

            textBlock.SetValue( TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis );
            textBlock.SetBinding( TextBlock.TextProperty, new Binding { Converter = new DefaultColumnCoverter( columnInfo ) } );

            template.VisualTree = textBlock;

            return template;
        }

        /// <summary>
        /// Shows a centered 12x12 image whose source and tooltip come from IconConverter and
        /// IconTextConverter, both given the whole row item through pathless one-way bindings.
        /// </summary>
        private static DataTemplate InitIconTemplate( ColumnInfo columnInfo )
        {
            DataTemplate template = new DataTemplate();

            FrameworkElementFactory iconImage = new FrameworkElementFactory( typeof(Image) );
            iconImage.SetBinding( Image.SourceProperty, new Binding { Converter = new IconConverter( columnInfo ), Mode = BindingMode.OneWay });
            iconImage.SetBinding( FrameworkElement.ToolTipProperty, new Binding { Converter = new IconTextConverter( columnInfo ), Mode = BindingMode.OneWay });
            iconImage.SetValue( FrameworkElement.WidthProperty, 12.0 );
            iconImage.SetValue( FrameworkElement.HeightProperty, 12.0 );
            iconImage.SetValue( FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center );

            FrameworkElementFactory iconTemplate = new FrameworkElementFactory( typeof(Grid) );
            iconTemplate.AppendChild( iconImage );

            template.VisualTree = iconTemplate;

            return template;
        }

        /// <summary>
        /// Shows the same 12x12 icon followed by text in a horizontal panel; IconTextConverter adds
        /// a leading space that separates the two.
        /// </summary>
        private static DataTemplate InitIconWithTextTemplate( ColumnInfo columnInfo )
        {
            DataTemplate template = new DataTemplate();

            FrameworkElementFactory iconImage = new FrameworkElementFactory( typeof(Image) );
            iconImage.SetBinding( Image.SourceProperty, new Binding { Converter = new IconConverter( columnInfo ), Mode = BindingMode.OneWay } );
            iconImage.SetValue( FrameworkElement.WidthProperty, 12.0 );
            iconImage.SetValue( FrameworkElement.HeightProperty, 12.0 );
            iconImage.SetValue( FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center );

            FrameworkElementFactory iconText = new FrameworkElementFactory( typeof(TextBlock) );
            iconText.SetBinding( TextBlock.TextProperty, new Binding { Converter = new IconTextConverter( columnInfo ), Mode = BindingMode.OneWay } );

            FrameworkElementFactory iconTextTempate = new FrameworkElementFactory( typeof(StackPanel) );
            iconTextTempate.SetValue( StackPanel.OrientationProperty, Orientation.Horizontal );
            iconTextTempate.SetValue( FrameworkElement.MarginProperty, new Thickness( 1 ) );
            iconTextTempate.AppendChild( iconImage );
            iconTextTempate.AppendChild( iconText );

            template.VisualTree = iconTextTempate;

            return template;
        }

        /// <summary>
        /// Reuses IconConverter, so the value CalculatePresentedIcon returns for the row becomes
        /// the bar's Value. The bar is 60 units wide and is followed by the converted text.
        /// </summary>
        private static DataTemplate InitProgressBarTemplate( ColumnInfo columnInfo )
        {
            DataTemplate template = new DataTemplate();

            FrameworkElementFactory iconImage = new FrameworkElementFactory( typeof(ProgressBar) );
            iconImage.SetBinding( RangeBase.ValueProperty, new Binding { Converter = new IconConverter( columnInfo ), Mode = BindingMode.OneWay } );
            iconImage.SetValue( FrameworkElement.WidthProperty, 60.0 );

            FrameworkElementFactory iconText = new FrameworkElementFactory( typeof(TextBlock) );
            iconText.SetBinding( TextBlock.TextProperty, new Binding { Converter = new IconTextConverter( columnInfo ), Mode = BindingMode.OneWay } );

            FrameworkElementFactory iconTextTempate = new FrameworkElementFactory( typeof(StackPanel) );
            iconTextTempate.SetValue( StackPanel.OrientationProperty, Orientation.Horizontal );
            iconTextTempate.SetValue( FrameworkElement.MarginProperty, new Thickness( 1 ) );
            iconTextTempate.AppendChild( iconImage );
            iconTextTempate.AppendChild( iconText );

            template.VisualTree = iconTextTempate;

            return template;
        }

        /// <summary>
        /// For an EditableColumnInfo&lt;object&gt;, the box is bound two-way to the row's FieldName
        /// property, edits pass through TargetChangingNotifyConverter, and IsEnabled comes from
        /// EnablementConverter. For any other ColumnInfo, the box shows a one-way value from
        /// DefaultColumnCoverter.
        /// </summary>
        private static DataTemplate InitCheckBoxTemplate( ColumnInfo columnInfo )
        {
            FrameworkElementFactory iconImage = new FrameworkElementFactory( typeof(CheckBox) );

            Binding bndCheckBox = new Binding();
            EditableColumnInfo<object> info = columnInfo as EditableColumnInfo<object>;
            if ( info == null )
            {
                bndCheckBox.Mode = BindingMode.OneWay;
                bndCheckBox.Converter = new DefaultColumnCoverter( columnInfo );
            }
            else
            {
                bndCheckBox.Mode = BindingMode.TwoWay;
                bndCheckBox.Path = new PropertyPath( info.FieldName );
                bndCheckBox.Converter = new TargetChangingNotifyConverter( info );
                iconImage.SetBinding( UIElement.IsEnabledProperty, new Binding { Converter = new EnablementConverter( info ), Mode = BindingMode.OneWay } );
            }

            iconImage.SetBinding( ToggleButton.IsCheckedProperty, bndCheckBox );

            FrameworkElementFactory iconTemplate = new FrameworkElementFactory( typeof(Grid) );
            iconTemplate.SetValue( FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center );
            iconTemplate.AppendChild( iconImage );

            DataTemplate template = new DataTemplate();
            template.VisualTree = iconTemplate;

            return template;
        }

        private static void SizeChanged( object sender, SizeChangedEventArgs e )
        {
            GridViewColumnHeader gridViewColumn = sender as GridViewColumnHeader;
            // Height-only changes are ignored. The width is rounded with Convert.ToInt32, which
            // rounds halves to even, so 120.5 is stored as 120 and 121.5 as 122.
            if ( e.WidthChanged && gridViewColumn != null )
            {
                ColumnInfo info = (ColumnInfo) gridViewColumn.Tag;
                info.Size = Convert.ToInt32( e.NewSize.Width );
            }
        }

        /// <summary>
        /// Raised after the marker has moved, with the clicked column's ColumnInfo and the new
        /// direction; the actual sorting of rows is left to subscribers.
        /// </summary>
        public event Action<ColumnInfo, ElementsOrder> OnSortClick;

        private void SortClick( object sender, RoutedEventArgs e )
        {
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            if ( column != null )
            {
                ElementsOrder sortOrder = ElementsOrder.ASCENDING;

                // The first click on a header sorts ascending, a second click on the same header
                // while ascending switches to descending, and a third click goes back to
                // ascending. A click on a different header always starts ascending. currentAdorner
                // is read only when the header matches.
                if ( this.currentSortColumn == column && 
                    this.currentAdorner.Direction == ElementsOrder.ASCENDING )
                {
                    sortOrder = ElementsOrder.DESCENDING;
                }

                this.SetNewSortAdorner( column, sortOrder );
                var columnInfo = (ColumnInfo) column.Tag;

                Action<ColumnInfo, ElementsOrder> onSortClick = this.OnSortClick;
                if ( onSortClick != null )
                {
                    onSortClick( columnInfo, sortOrder );
                }
            }
        }

        /// <summary>
        /// Places the marker by sort property instead of by header. It scans visible columns only,
        /// and when several match, the last one wins. If none matches, the old marker is still
        /// removed and no new one is drawn.
        /// </summary>
        public void SetNewSortAdorner( ElementProperties sortProperty, ElementsOrder order )
        {
            GridViewColumnHeader columnToSortBy = null;
            foreach ( GridViewColumn listViewColumn in this.listViewColumns )
            {
                GridViewColumnHeader gridViewColumnHeader = (GridViewColumnHeader) listViewColumn.Header;
                var columnInfo = (ColumnInfo) gridViewColumnHeader.Tag;
                if ( columnInfo.SortProperty == sortProperty )
                {
                    columnToSortBy = gridViewColumnHeader;
                }
            }

            this.RemoveCurrentSortAdorner();

            if ( columnToSortBy != null )
            {
                this.SetSortAdorner( columnToSortBy, order );
            }
        }

        /// <summary>
        /// Used by header clicks, where the header is already known.
        /// </summary>
        private void SetNewSortAdorner( GridViewColumnHeader column, ElementsOrder sortOrder )
        {
            this.RemoveCurrentSortAdorner();

            this.SetSortAdorner( column, sortOrder );
        }

        private void SetSortAdorner( GridViewColumnHeader column, ElementsOrder sortOrder )
        {
            // The header is remembered before the checks below, so when there is no visible
            // ColumnInfo or no adorner layer, the header still counts as sorted for SortClick but
            // shows no triangle.
            this.currentSortColumn = column;

            if ( this.currentSortColumn.Tag == null ||
                 !( (ColumnInfo) this.currentSortColumn.Tag ).Visible )
            {
                return;
            }

            this.currentAdorner = new SortAdorner( this.currentSortColumn, sortOrder );
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer( this.currentSortColumn );
            if ( adornerLayer == null )
            {
                return;
            }

            adornerLayer.Add( this.currentAdorner );
        }

        /// <summary>
        /// Takes the current marker off its layer. currentSortColumn and currentAdorner are left as
        /// they are, and the callers overwrite them next.
        /// </summary>
        private void RemoveCurrentSortAdorner()
        {
            if ( this.currentSortColumn != null && AdornerLayer.GetAdornerLayer( this.currentSortColumn ) != null )
            {
                AdornerLayer.GetAdornerLayer( this.currentSortColumn ).Remove( this.currentAdorner );
            }
        }

        /// <summary>
        /// Unlike SetNewSortAdorner, this requires Sortable and does not remove an earlier marker.
        /// Every matching column gets a marker, and the last match is the one remembered.
        /// </summary>
        private void InitializeSortAdorner( ElementProperties sortBy, ElementsOrder order )
        {
            foreach ( GridViewColumn listViewColumn in this.listViewColumns )
            {
                GridViewColumnHeader gridViewColumnHeader = (GridViewColumnHeader) listViewColumn.Header;
                var columnInfo = (ColumnInfo) gridViewColumnHeader.Tag;

                if ( columnInfo.SortProperty.Equals( sortBy ) && columnInfo.Sortable )
                {
                    this.currentSortColumn = gridViewColumnHeader;
                    this.currentAdorner = new SortAdorner( this.currentSortColumn, order );
                    // Headers created by Init may not be in a visual tree yet, in which case no
                    // layer is found and the marker is not drawn.
                    if ( AdornerLayer.GetAdornerLayer( this.currentSortColumn ) != null )
                    {
                        AdornerLayer.GetAdornerLayer( this.currentSortColumn ).Add( this.currentAdorner );
                    } 
                }
            }
        }

        /// <summary>
        /// Linear search over the visible columns using ColumnInfo.Equals; it returns null when the
        /// entry has no column, that is, when it is hidden.
        /// </summary>
        private GridViewColumn GetListViewColumn( ColumnInfo columnChooserObj )
        {
            foreach ( GridViewColumn column in this.listViewColumns )
            {
                var columnInfo = (ColumnInfo) ( (GridViewColumnHeader) column.Header ).Tag;
                if ( columnInfo.Equals( columnChooserObj ) )
                {
                    return column;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the check box as the first child of the panel that BuildColumnChooser put into the
        /// item header.
        /// </summary>
        private static void ColumnChecked( object sender, RoutedEventArgs e )
        {
            StackPanel panel = (StackPanel) ( (MenuItem) sender ).Header;

            if ( panel.Children.Count == 0 )
            {
                return;
            }

            CheckBox checkBox = (CheckBox) panel.Children[0];
            if ( checkBox == null )
            {
                return;
            }

            // false or null becomes true, and true becomes false; the resulting Checked or
            // Unchecked event does the actual column work.
            checkBox.IsChecked = checkBox.IsChecked == false || checkBox.IsChecked == null; // Switch the value
        }

        private void CheckBoxCheck( object sender, RoutedEventArgs e )
        {
            ColumnInfo info = (ColumnInfo) ( (CheckBox) sender ).Tag;
            // Example: allColumns A(visible), B(hidden), C(hidden), D(visible). Checking C starts
            // at index 2, steps down to 0 and stops there because the loop requires index > 0. A's
            // column is at 0, so C goes in at 1. If the entry at index 0 is hidden as well, no
            // column is found and the new one goes first.
            if ( !info.Visible )
            {
                int index = this.allColumns.IndexOf( info );
                while ( index > 0 && !this.allColumns[index].Visible )
                {
                    index--;
                }
                GridViewColumn nextVisibleColumn = this.GetListViewColumn( this.allColumns[index] );
                // Visible must be true before AddColumn, which skips hidden entries.
                info.Visible = true;

                if ( nextVisibleColumn != null )
                {
                    this.AddColumn( info, this.listViewColumns.IndexOf( nextVisibleColumn ) + 1 , true );
                }
                else
                {
                    this.AddColumn( info, 0, true );
                }
            }
        }

        private void CheckBoxUncheck( object sender, RoutedEventArgs e )
        {
            // The last remaining column cannot be removed: the box is re-checked instead. The
            // resulting Checked event finds the entry still visible, so CheckBoxCheck adds
            // nothing.
            if ( this.listViewColumns.Count == 1 )
            {
                ( (CheckBox) sender ).IsChecked = true;
                return;
            }
            ColumnInfo info = (ColumnInfo) ( (CheckBox) sender ).Tag;

            GridViewColumn column = this.GetListViewColumn( info );

            if ( column != null )
            {
                // When the removed column carries the sort marker, the marker is taken off and the
                // header forgotten, so the next header click starts ascending.
                if ( this.currentSortColumn != null && this.currentSortColumn.Tag.Equals( info ) )
                {
                    AdornerLayer.GetAdornerLayer( this.currentSortColumn ).Remove( this.currentAdorner );
                    this.currentSortColumn = null;
                }
                this.listViewColumns.Remove( column );
                // Visible is cleared only when a column was actually removed.
                info.Visible = false;
            }
        }

        /// <summary>
        /// Builds tab-separated text: a header line of DisplayNames in the current visible order,
        /// then one line per item with each column's presented string. Every cell, including the
        /// last, is followed by a tab; with columns Name and Size, the first line is "Name\tSize\t"
        /// plus a newline. An empty list still copies the header line.
        /// </summary>
        public void CopyItemsToClipBoard( IList<object> items )
        {
            string str = "";
            foreach ( GridViewColumn listViewColumn in this.listViewColumns )
            {
                ColumnInfo columnInfo = (ColumnInfo) ( (GridViewColumnHeader) listViewColumn.Header ).Tag;
                str += columnInfo.DisplayName;
                str += "\t";
            }
            str += Environment.NewLine;
            foreach ( object item in items )
            {
                foreach ( GridViewColumn listViewColumn in this.listViewColumns )
                {
                    ColumnInfo columnInfo = (ColumnInfo) ( (GridViewColumnHeader) listViewColumn.Header ).Tag;
                    str += columnInfo.CalculatePresentedString( item );
                    str += "\t";
                }
                str += Environment.NewLine;
            }
            Clipboard.SetText( str );
        }
        #endregion
    }

    /// <summary>
    /// Prefixes the presented string with a space, which separates it from a preceding icon.
    /// ConvertBack returns null, so its bindings are one-way.
    /// </summary>
    internal class IconTextConverter : IValueConverter
    {
        private readonly ColumnInfo columnInfo;

        public IconTextConverter( ColumnInfo columnInfo )
        {
            this.columnInfo = columnInfo;
        }

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return " " + this.columnInfo.CalculatePresentedString( value );
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Hands the row item to CalculatePresentedIcon; the result feeds an image source or a progress
    /// bar value, depending on the template.
    /// </summary>
    internal class IconConverter : IValueConverter
    {
        private readonly ColumnInfo columnInfo;

        public IconConverter( ColumnInfo columnInfo )
        {
            this.columnInfo = columnInfo;
        }

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return this.columnInfo.CalculatePresentedIcon( value );
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Supplies IsEnabled for editable check boxes from the ColumnInfo's per-row answer.
    /// </summary>
    internal class EnablementConverter : IValueConverter
    {
        private readonly EditableColumnInfo<object> columnInfo;

        public EnablementConverter( EditableColumnInfo<object> columnInfo )
        {
            this.columnInfo = columnInfo;
        }

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return this.columnInfo.IsEnabled( value );
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Passes values through unchanged in both directions. ConvertBack runs when the user edits the
    /// box, before the new value reaches the source property, so NotifyChange fires ahead of that
    /// write.
    /// </summary>
    internal class TargetChangingNotifyConverter : IValueConverter
    {
        private readonly EditableColumnInfo<object> columnInfo;

        public TargetChangingNotifyConverter( EditableColumnInfo<object> columnInfo )
        {
            this.columnInfo = columnInfo;
        }

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return value;
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            this.columnInfo.NotifyChange();
            return value;
        }

        #endregion
    }

    /// <summary>
    /// Draws a small black triangle near the right edge of a header, pointing up for ascending and
    /// down for descending. Direction is fixed at construction, so a new direction needs a new
    /// adorner.
    /// </summary>
    public class SortAdorner : Adorner
    {
        /// <summary>
        /// Both triangles fit a 10 by 5 box; ascending has its tip at the top, descending at the
        /// bottom.
        /// </summary>
        private static readonly Geometry ascGeometry =
            Geometry.Parse( "M 0,5 L 10,5 L 5,0 Z" );

        private static readonly Geometry descGeometry =
            Geometry.Parse( "M 0,0 L 10,0 L 5,5 Z" );

        public ElementsOrder Direction
        {
            get;
            private set;
        }

        public SortAdorner( UIElement element, ElementsOrder dir )
            : base( element )
        {
            this.Direction = dir;
        }

        protected override void OnRender( System.Windows.Media.DrawingContext drawingContext )
        {
            base.OnRender( drawingContext );

            Size bounds = this.AdornedElement.RenderSize;
            // Headers narrower than 20 get no triangle.
            if ( bounds.Width < 20 )
            {
                return;
            }

            // Example: for a 100x24 header, the box starts at x 85 and y 9.5, so the triangle
            // spans x 85 to 95 and y 9.5 to 14.5: centered vertically and 5 units from the right
            // edge.
            drawingContext.PushTransform( new System.Windows.Media.TranslateTransform( this.AdornedElement.RenderSize.Width - 15,
                ( this.AdornedElement.RenderSize.Height - 5 ) / 2 ) );
            drawingContext.DrawGeometry( System.Windows.Media.Brushes.Black, null, this.Direction == ElementsOrder.ASCENDING ? ascGeometry : descGeometry );
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// Converts a row item to its presented string for text cells and read-only check boxes.
    /// ConvertBack throws, so this converter only works in one-way bindings.
    /// </summary>
    public class DefaultColumnCoverter : IValueConverter
    {
        private readonly ColumnInfo columnInfo;

        public DefaultColumnCoverter( ColumnInfo cInfo )
        {
            this.columnInfo = cInfo;
        }

        #region IValueConverter Members

        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return this.columnInfo.CalculatePresentedString( value );
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
