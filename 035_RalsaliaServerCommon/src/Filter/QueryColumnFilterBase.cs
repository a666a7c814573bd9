#region usings

using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

#endregion

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Base for every column filter. It turns one console condition on one mapped property into an
    /// NHibernate criterion. Subclasses set the property name and element code, and the allowed
    /// operators come from a handler looked up by that code.
    /// </summary>
    public abstract class QueryColumnFilterBase : IQueryFilter, IDatabaseField
    {
        /// <summary>
        ///     Gets field name for major sorting
        /// </summary>
        public virtual string MajorFieldName
        {
            // Null means this filter has no separate sort columns. Multi-column filters override
            // these three properties.
            get { return null; }
        }

        /// <summary>
        ///     Gets field name for minor sorting
        /// </summary>
        public virtual string MinorFieldName
        {
            get { return null; }
        }

        /// <summary>
        ///     Gets field name for least sorting
        /// </summary>
        public virtual string MiniFieldName
        {
            get { return null; }
        }

        public const string ID_FIELD_NAME = "id";

        /// <summary>
        /// Backslash is the LIKE escape character. When escaping is on it is also doubled in the
        /// search text, so a literal backslash stays literal.
        /// </summary>
        private const char EscapeCharacter = '\\';

        /// <summary>
        ///     Gets ID field name
        /// </summary>
        public virtual string IdFieldName
        {
            get { return ID_FIELD_NAME; }
        }

        /// <summary>
        ///     Field element name
        /// </summary>
        protected readonly string fieldname;

        /// <summary>
        ///     Gets object property, that this filter is searching in
        /// </summary>
        public virtual string FieldName
        {
            get { return fieldname; }
        }

        /// <summary>
        ///     Gets the query filter element code
        /// </summary>
        public ElementProperties FieldCode { get; protected set; }

        /// <summary>
        ///     Inits new instance of QueryColumnFilterBase
        /// </summary>
        /// <param name="fieldname">Object property, that this filter is searching in</param>
        /// <param name="elementProperty">Filter element code</param>
        protected QueryColumnFilterBase(string fieldname, ElementProperties elementProperty)
        {
            this.fieldname = fieldname;
            this.FieldCode = elementProperty;
        }

        private static bool ShouldEscapeWildcards()
        {
            // The setting is read on every search, so a change applies to the next query. Escaping
            // is on unless the setting says otherwise.
            return Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigBool("escapeWildcardSymbolsInFilterSearches", true);
        }

        private static string EscapeWildcards(string text)
        {
            // The backslash must be doubled first, or the escapes added by the later replacements
            // would be doubled too. Example: "a_b%" becomes "a\_b\%". The bracket is escaped
            // because SQL Server treats "[" as the start of a character set in LIKE.
            return text
                .Replace(EscapeCharacter.ToString(), EscapeCharacter.ToString() + EscapeCharacter)
                .Replace("_", EscapeCharacter + "_")
                .Replace("%", EscapeCharacter + "%")
                .Replace("[", EscapeCharacter + "[");
        }

        private ICriterion GetEscapedLikeRestriction(string fieldName, object value, MatchMode matchAt)
        {
            // Only the escaping branch passes the escape character to LIKE, so the escaped text
            // and the escape argument must change together.
            return
                ShouldEscapeWildcards()
                    ? Restrictions.Like(fieldname, EscapeWildcards(SafeCastObjectToString(value)), matchAt, EscapeCharacter)
                    : Restrictions.Like(fieldName, SafeCastObjectToString(value), matchAt);
        }

        /// <summary>
        ///     Apply query filter
        /// </summary>
        /// <param name="session">NH session object</param>
        /// <param name="criteria">NH criteria object that holds all the query filters</param>
        /// <param name="op">Filter Operator</param>
        /// <param name="value">filter value</param>
        /// <returns>NH criterion from the filter</returns>
        public virtual ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // The operator is checked against the element's handler before anything is built, so
            // an operator the handler does not list throws an ApplicationException.
            if (!SupportedActions.Contains(op))
            {
                throw new ApplicationException(string.Format("Operand '{0}' not supported by this filter", op.DisplayStringValue));
            }

            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Eq:
                    // A null value means "is empty". Equal becomes IS NULL and NotEqual becomes IS
                    // NOT NULL, because SQL equality with NULL never matches.
                    if (value != null)
                    {
                        return Restrictions.Eq(this.fieldname, value);
                    }
                    return Restrictions.IsNull(this.fieldname);
                case QueryFilterOperator.Codes.Neq:
                    if (value != null)
                    {
                        // NULL rows are added explicitly, since NOT (column = value) alone leaves
                        // them out.
                        return Restrictions.Or( Restrictions.IsNull(this.fieldname), Restrictions.Not(Restrictions.Eq(this.fieldname, value)) );
                    }
                    return Restrictions.Not(Restrictions.IsNull(this.fieldname));
                case QueryFilterOperator.Codes.Lt:
                    return Restrictions.Lt(this.fieldname, value);
                case QueryFilterOperator.Codes.Gt:
                    return Restrictions.Gt(this.fieldname, value);
                case QueryFilterOperator.Codes.Contains:
                    return GetEscapedLikeRestriction(this.fieldname, value, MatchMode.Anywhere);
                case QueryFilterOperator.Codes.NotContains:
                    return Restrictions.Not(GetEscapedLikeRestriction(this.fieldname, value, MatchMode.Anywhere));
                case QueryFilterOperator.Codes.Begins:
                    return GetEscapedLikeRestriction(this.fieldname, value, MatchMode.Start);
                case QueryFilterOperator.Codes.Ends:
                    return GetEscapedLikeRestriction(this.fieldname, value, MatchMode.End);
                case QueryFilterOperator.Codes.Le:
                    return Restrictions.Le(this.fieldname, value);
                case QueryFilterOperator.Codes.Ge:
                    return Restrictions.Ge(this.fieldname, value);
                case QueryFilterOperator.Codes.In:
                    // OneOf expects the value as an object array, and the cast throws for any
                    // other type.
                    return Restrictions.In(this.fieldname, (object[]) value);
                default:
                    // An operator that passed the support check but has no case here yields null,
                    // so callers must allow for no criterion.
                    return null;
            }
        }

        private static string SafeCastObjectToString(object value)
        {
            // Concatenation turns null into an empty string instead of throwing. Any other value
            // uses its ToString.
            return value + "";
        }

        /// <summary>
        ///     Get/set page getter
        /// </summary>
        public IQueryPageGetter PageGetter { get; set; }

        /// <summary>
        ///     Gets all the supported actions for this filter
        /// </summary>
        protected ICollection<QueryFilterOperator> SupportedActions
        {
            get
            {
                // The handler is looked up on every access. Nothing is cached here.
                IFilterSupportedActionsHandler handler = FilterSupportedActionsHandlerFactory.GetHandler(FieldCode);
                return handler.SupportedActions;
            }
        }
    }
}
