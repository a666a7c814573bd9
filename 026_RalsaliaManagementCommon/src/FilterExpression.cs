using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// A filter made of plain descriptions and nested expressions, joined by the operator that the
    /// subclass stands for. Two expressions are equal when they are of the same kind and hold equal
    /// descriptions and expressions in the same order.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(FilterAndExpression))]
    [KnownType(typeof(FilterOrExpression))]
    [KnownType(typeof(FilterNandExpression))]
    [KnownType(typeof(FilterNorExpression))]
    public abstract class FilterExpression
    {
        [DataMember]
        private List<FilterDescription> filterDescriptions = new List<FilterDescription>();

        [DataMember]
        private List<FilterExpression> filterExpressions = new List<FilterExpression>();

        public IList<FilterDescription> FilterDescriptions
        {
            get { return filterDescriptions; }
        }

        public IList<FilterExpression> FilterExpressions
        {
            get { return filterExpressions; }
        }

        /// <summary>
        /// An expression with no descriptions and no nested expressions filters nothing out.
        /// </summary>
        public bool IsEmpty()
        {
            return filterDescriptions.Count == 0 && filterExpressions.Count == 0;
        }

        /// <summary>
        /// The single condition shown to the user for this expression, such as "= date" for the
        /// range that stands for one day; null when the expression is not shown as one row.
        /// </summary>
        [DataMember]
        public FilterDescription DisplayFilter { get; set; }

        /// <summary>
        /// The word that joins the parts when the expression is written out, such as "and".
        /// </summary>
        public abstract string ExpressionName { get; }

        public override bool Equals(object obj)
        {
            var other = obj as FilterExpression;
            return other != null && other.GetType() == GetType()
                   && other.filterDescriptions.SequenceEqual(filterDescriptions)
                   && other.filterExpressions.SequenceEqual(filterExpressions);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (GetType().GetHashCode() * 397 ^ filterDescriptions.Count) * 397 ^ filterExpressions.Count;
            }
        }
    }

    [Serializable]
    [DataContract]
    public class FilterAndExpression : FilterExpression
    {
        public FilterAndExpression() { }

        public FilterAndExpression(params FilterDescription[] descriptions)
        {
            foreach (var description in descriptions) FilterDescriptions.Add(description);
        }

        public FilterAndExpression(params FilterExpression[] expressions)
        {
            foreach (var expression in expressions) FilterExpressions.Add(expression);
        }

        public FilterAndExpression(IEnumerable<FilterDescription> descriptions)
        {
            foreach (var description in descriptions) FilterDescriptions.Add(description);
        }

        public override string ExpressionName
        {
            get { return "and"; }
        }
    }

    [Serializable]
    [DataContract]
    public class FilterOrExpression : FilterExpression
    {
        public FilterOrExpression() { }

        public FilterOrExpression(params FilterDescription[] descriptions)
        {
            foreach (var description in descriptions) FilterDescriptions.Add(description);
        }

        public FilterOrExpression(IEnumerable<FilterExpression> expressions)
        {
            foreach (var expression in expressions) FilterExpressions.Add(expression);
        }

        public override string ExpressionName
        {
            get { return "or"; }
        }
    }

    [Serializable]
    [DataContract]
    public class FilterNandExpression : FilterExpression
    {
        public override string ExpressionName
        {
            get { return "nand"; }
        }
    }

    [Serializable]
    [DataContract]
    public class FilterNorExpression : FilterExpression
    {
        public override string ExpressionName
        {
            get { return "nor"; }
        }
    }

    /// <summary>
    /// Builds filter expressions.
    /// </summary>
    public static class FilterExpressions
    {
        /// <summary>
        /// An expression with no parts: it filters nothing out.
        /// </summary>
        public static FilterExpression Empty()
        {
            return new FilterAndExpression();
        }

        /// <summary>
        /// An expression of the one description.
        /// </summary>
        public static FilterAndExpression Single(FilterDescription description)
        {
            return And(description);
        }

        /// <summary>
        /// An AND expression of the given descriptions; with none, an empty one to which the parts
        /// are added.
        /// </summary>
        public static FilterAndExpression And(params FilterDescription[] descriptions)
        {
            return Join(new FilterAndExpression(), descriptions, new FilterExpression[0]);
        }

        public static FilterAndExpression And(IEnumerable<FilterDescription> descriptions, IEnumerable<FilterExpression> expressions)
        {
            return Join(new FilterAndExpression(), descriptions, expressions);
        }

        /// <summary>
        /// An AND expression of the given expressions, nested as they are.
        /// </summary>
        public static FilterAndExpression And(FilterExpression expression, params FilterExpression[] expressions)
        {
            return Join(new FilterAndExpression(), new FilterDescription[0], new[] { expression }.Concat(expressions));
        }

        public static FilterOrExpression Or(params FilterDescription[] descriptions)
        {
            return Join(new FilterOrExpression(), descriptions, new FilterExpression[0]);
        }

        public static FilterOrExpression Or(IEnumerable<FilterDescription> descriptions, IEnumerable<FilterExpression> expressions)
        {
            return Join(new FilterOrExpression(), descriptions, expressions);
        }

        public static FilterNandExpression Nand(params FilterDescription[] descriptions)
        {
            return Join(new FilterNandExpression(), descriptions, new FilterExpression[0]);
        }

        public static FilterNorExpression Nor(params FilterDescription[] descriptions)
        {
            return Join(new FilterNorExpression(), descriptions, new FilterExpression[0]);
        }

        private static T Join<T>(T expression, IEnumerable<FilterDescription> descriptions, IEnumerable<FilterExpression> expressions) where T : FilterExpression
        {
            foreach (var description in descriptions)
            {
                expression.FilterDescriptions.Add(description);
            }
            foreach (var inner in expressions)
            {
                expression.FilterExpressions.Add(inner);
            }
            return expression;
        }
    }
}
