namespace Web.Management.Core.Search
{
    /// <summary>
    /// One node of a grid's filter tree: a group (Field is NewFilterExpressionBuilder.And or Or)
    /// with Children, or a condition on the ElementProperties value in Field with an operator code
    /// (QueryFilterOperator.Codes) and a raw value.
    /// </summary>
    public class FilterData
    {
        public int Field { get; set; }
        public int Operator { get; set; }
        public object Value { get; set; }
        public FilterData[] Children { get; set; }
    }
}
