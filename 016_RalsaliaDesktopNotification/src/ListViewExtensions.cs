using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
    public static class ListViewExtensions
    {
        private const string Ascending = " \u25B2";
        private const string Descending = " \u25BC";

        /// <summary>
        /// Marks the sorted column with an arrow after its header text and clears the mark from the
        /// other columns.
        /// </summary>
        public static void SetSortIcon(this ListView listView, int columnIndex, SortOrder order)
        {
            for (int i = 0; i < listView.Columns.Count; i++)
            {
                ColumnHeader column = listView.Columns[i];
                string text = column.Text;
                if (text.EndsWith(Ascending) || text.EndsWith(Descending))
                {
                    text = text.Substring(0, text.Length - Ascending.Length);
                }

                if (i == columnIndex && order != SortOrder.None)
                {
                    text += order == SortOrder.Ascending ? Ascending : Descending;
                }

                column.Text = text;
            }
        }
    }
}
