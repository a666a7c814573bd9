namespace Ralsalia.Server.Tools.Reports.Transactions
{
    /// <summary>
    /// A titled set of rows that a report writes as one section.
    /// </summary>
    internal class ColumnSelect<TTitle, TTable>
    {
        public ColumnSelect(TTitle title, TTable table)
        {
            Title = title;
            Table = table;
        }

        public TTitle Title { get; private set; }

        public TTable Table { get; private set; }
    }
}
