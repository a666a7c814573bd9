/*
 * Turns a grid request into a FilterExpression tree. BuildFilterExpression(GridParams) builds
 * three parts: the quick-search expression, a recursive translation of the FilterData tree, and an
 * OR of record-status filters. It drops the empty parts and ANDs the rest. Build walks FilterData:
 * nodes whose Field is And or Or become AND/OR groups of their children, and every other node goes
 * to CreateFilterExpression, which turns the value into a trimmed string and passes it to the
 * IFilterHandler for that field. Handlers and input parsers come from factories and are kept in
 * two static dictionaries guarded by a lock on the type. Each handler parses the string, may split
 * it into parts, and yields either one FilterDescription or a composite expression whose
 * DisplayFilter keeps the operator and value as the user gave them.
 */
#region

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Management.ClientCommon;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Web.Management.Core.Utils;

#endregion

namespace Web.Management.Core.Search
{
    public class NewFilterExpressionBuilder
    {
        #region CONSTANTS 
        /// <summary>
        /// A FilterData.Field equal to Int32.MaxValue marks an AND group of its Children; Build
        /// checks for it before Field is ever cast to ElementProperties.
        /// </summary>
        public static readonly int And = Int32.MaxValue;
        /// <summary>
        /// A FilterData.Field equal to Int32.MinValue marks an OR group; being negative, it would
        /// also fall into the Field &lt;= 0 branch of CreateFilterExpression if it reached there.
        /// </summary>
        public static readonly int Or = Int32.MinValue;
        /// <summary>
        /// The operator code of an equality condition in FilterData.Operator.
        /// </summary>
        public static readonly int EqualTo = (int)QueryFilterOperator.Codes.Eq;
        #endregion

        #region LOGER
        /// <summary>
        /// Shared by the nested HandlerFetcher to warn when a field or handler type has no match.
        /// </summary>
        protected static readonly ILogger Logger = LogFactory.GetLogger(typeof(NewFilterExpressionBuilder));
        #endregion

        #region PRIVATE CONSTANTS
        /// <summary>
        /// Separator used by BaseFilterHandler.Split for In values, so "1,2" gives two parts.
        /// </summary>
        private static readonly char Splitter = ',';
        /// <summary>
        /// Separator used only by AdHandler.Split, so its In values are pipe-separated instead of
        /// comma-separated.
        /// </summary>
        private static readonly char PipeSplitter = '|';
        #endregion

        #region CACH FIELDS
        /// <summary>
        /// These caches are shared by all requests. Reads and writes take the same type lock, and
        /// writes go through SafeGetFromCache. A null result is cached too, so an unknown field is
        /// looked up and logged only once.
        /// </summary>
        private static readonly IDictionary<ElementProperties, IFilterHandler> handlersCache = new Dictionary<ElementProperties, IFilterHandler>();
        private static readonly IDictionary<ElementProperties, IInputParser> parsersCache = new Dictionary<ElementProperties, IInputParser>();
        #endregion

        /// <summary>
        /// A static constructor runs once per application domain before the type is first used, so
        /// the MirrorZoneManager is registered with ClientEnvironment before any filter is built.
        /// </summary>
        static NewFilterExpressionBuilder()
        {
            ClientEnvironment.SetTimeZoneManager(new MirrorZoneManager());
        }

        public class MirrorZoneManager : ITimeZoneManager
        {
            /// <summary>
            /// Returns its argument unchanged, Kind included, so no time-zone shift is applied to
            /// any value converted through this manager.
            /// </summary>
            public DateTime ConvertLocalTimeToUTC(DateTime localTime)
            {
                return localTime;
            }
        }

        #region PUBLIC STATIC METHODS

        /// <summary>
        /// Null params give an empty filter. Otherwise the quick-search, data and status parts are
        /// built independently and then merged.
        /// </summary>
        public static FilterExpression BuildFilterExpression(GridParams gridParams)
        {
            if (gridParams == null)
            {
                return FilterExpressions.Empty();
            }

            var rootFilter = gridParams.FilterData;
            var quickSearchQuery = gridParams.QuickSearchQuery;

            // With no quick-search query, this part is the empty expression and is dropped by the
            // FindAll below.
            var quickSearchExpression = quickSearchQuery != null
                                            ? QuicksearchExpressionFactory.GetSearchStringExpression(quickSearchQuery.SearchString, quickSearchQuery.QueryableElemntProperties)
                                            : FilterExpressions.Empty();

            var dataFilterExpression = BuildFilterExpression(rootFilter);

            var statusFilterExpression = BuildStatusFilterExpression(gridParams.StatusFilter);

            var allFilters = new List<FilterExpression> { quickSearchExpression, dataFilterExpression, statusFilterExpression };
            // Only expressions that report themselves empty are removed. A part that is non-empty
            // but has no usable children stays in.
            var allNonEmptyFilters = allFilters.FindAll(item => !item.IsEmpty());

            if (allNonEmptyFilters.Count == 0)
            {
                return FilterExpressions.Empty();
            }

            // A lone part is returned as it is, without wrapping it in a one-member AND.
            if (allNonEmptyFilters.Count == 1)
            {
                return allNonEmptyFilters[0];
            }

            // The AND gets an empty description array; all of its content is carried by the nested
            // expressions in allNonEmptyFilters.
            return FilterExpressions.And(new FilterDescription[0], allNonEmptyFilters);
        }

        /// <summary>
        /// Maps each requested RecordStatus to a predefined FilterUtils expression and ORs them.
        /// For example, [TaskFailed, TaskDone] gives Or(TaskFailed, TaskDone).
        /// </summary>
        private static FilterExpression BuildStatusFilterExpression(RecordStatus[] statusFilter)
        {
            if (statusFilter == null || statusFilter.Length == 0)
            {
                return FilterExpressions.Empty();
            }

            var filterStatuses = new List<FilterExpression>();

            // A status that appears twice is added twice. A status not listed in the switch adds
            // nothing and raises no error.
            foreach (var recordStatus in statusFilter)
            {
                switch (recordStatus)
                {
                    case RecordStatus.ArchivedCvds:
                        filterStatuses.Add(FilterUtils.ArchivedCvds);
                        break;
                    case RecordStatus.ArchivedReferenceCvds:
                        filterStatuses.Add(FilterUtils.ArchivedReferenceCvds);
                        break;
                    case RecordStatus.PendingRestoreCvds:
                        filterStatuses.Add(FilterUtils.PendingRestoreCvds);
                        break;
                    case RecordStatus.AssignedCvds:
                        filterStatuses.Add(FilterUtils.AssignedCvds);
                        break;
                    case RecordStatus.ReferencedCvds:
                        filterStatuses.Add(FilterUtils.ReferencedCvds);
                        break;
                    case RecordStatus.BaseLayers:
                        filterStatuses.Add(FilterUtils.BaseLayers);
                        break;
                    case RecordStatus.Applayers:
                        filterStatuses.Add(FilterUtils.AppLayers);
                        break;
                    case RecordStatus.TaskFailed:
                        filterStatuses.Add(FilterUtils.TaskFailed);
                        break;
                    case RecordStatus.TaskCanceled:
                        filterStatuses.Add(FilterUtils.TaskCanceled);
                        break;
                    case RecordStatus.TasRunning:
                        filterStatuses.Add(FilterUtils.TasRunning);
                        break;
                    case RecordStatus.TaskPaused:
                        filterStatuses.Add(FilterUtils.TaskPaused);
                        break;
                    case RecordStatus.TaskDone:
                        filterStatuses.Add(FilterUtils.TaskDone);
                        break;
                    case RecordStatus.AssignmentPending:
                        filterStatuses.Add(FilterUtils.AssignmentPending);
                        break;
                    case RecordStatus.AssignmentDownloading:
                        filterStatuses.Add(FilterUtils.AssignmentDownloading);
                        break;
                    case RecordStatus.AssignmentCommitting:
                        filterStatuses.Add(FilterUtils.AssignmentCommitting);
                        break;
                    case RecordStatus.AssignmentDone:
                        filterStatuses.Add(FilterUtils.AssignmentDone);
                        break;
                    case RecordStatus.AssignmentBlocked:
                        filterStatuses.Add(FilterUtils.AssignmentBlocked);
                        break;
                    case RecordStatus.AssignmentThrottled:
                        filterStatuses.Add(FilterUtils.AssignmentThrottled);
                        break;
                    case RecordStatus.AssignmentRejected:
                        filterStatuses.Add(FilterUtils.AssignmentRejected);
                        break;
                    case RecordStatus.AssignmentCancelled:
                        filterStatuses.Add(FilterUtils.AssignmentCancelled);
                        break;
                    case RecordStatus.AssignmentPendingBiCopy:
                        filterStatuses.Add(FilterUtils.AssignmentPendingBiCopy);
                        break;
                    case RecordStatus.EventSeverityCritical:
                        filterStatuses.Add(FilterUtils.EventSeverityCritical);
                        break;
                    case RecordStatus.EventSeverityDetailed:
                        filterStatuses.Add(FilterUtils.EventSeverityDetailed);
                        break;
                    case RecordStatus.EventSeverityInfo:
                        filterStatuses.Add(FilterUtils.EventSeverityInfo);
                        break;
                    case RecordStatus.EventSeverityWarning:
                        filterStatuses.Add(FilterUtils.EventSeverityWarning);
                        break;

                }
            }

            // When none of the statuses matched, the result is empty rather than an OR with no
            // members.
            return filterStatuses.Count == 0 ? FilterExpressions.Empty() : new FilterOrExpression(filterStatuses);
        }

        /// <summary>
        /// Unwraps Build's result. A single description becomes a one-member expression through
        /// FilterExpressions.Single, and a null expression becomes Empty.
        /// </summary>
        public static FilterExpression BuildFilterExpression(FilterData filterData)
        {
            var tmp = Build(filterData);
            var filterDescription = tmp.FilterDescription;
            var filterExpression = tmp.FilterExpression;
            return filterDescription != null ? FilterExpressions.Single(filterDescription) : filterExpression ?? FilterExpressions.Empty();
        }

        /// <summary>
        /// Recursive step. Group nodes return an expression, and leaf nodes return whatever their
        /// field's handler produces, which is either a description or an expression.
        /// </summary>
        private static FilterDescriptionOrFilterExpression Build(FilterData filterData)
        {
            if (filterData == null)
            {
                return new FilterDescriptionOrFilterExpression(null, FilterExpressions.Empty());
            }

            FilterDescriptionOrFilterExpression filterDescriptionOrFilterExpression = null;

            // Group markers are tested first, because they are not valid ElementProperties codes.
            if (filterData.Field == Or || filterData.Field == And)
            {
                // A group with no children contributes nothing.
                if (filterData.Children == null || filterData.Children.Length == 0)
                {
                    return new FilterDescriptionOrFilterExpression(null, FilterExpressions.Empty());
                }

                // A one-child group collapses to that child's result. Or(child) thus yields the
                // child's own description, not an Or wrapper.
                if (filterData.Children.Length == 1)
                {
                    return Build(filterData.Children[0]);
                }

                FilterExpression filterExpression;
                if (filterData.Field == Or)
                {
                    filterExpression = FilterExpressions.Or();
                }
                else
                {
                    filterExpression = FilterExpressions.And();
                }

                // Each child's result is attached to the group: bare descriptions go into
                // FilterDescriptions and non-empty expressions into FilterExpressions. A child
                // whose result is empty is skipped.
                foreach (var childData in filterData.Children)
                {
                    var childResult = Build(childData);

                    if (childResult.FilterDescription != null)
                    {
                        filterExpression.FilterDescriptions.Add(childResult.FilterDescription);
                    }
                    else if (childResult.FilterExpression != null && !childResult.FilterExpression.IsEmpty())
                    {
                        filterExpression.FilterExpressions.Add(childResult.FilterExpression);
                    }
                }

                filterDescriptionOrFilterExpression = new FilterDescriptionOrFilterExpression(null, filterExpression);
            }

            // The local is non-null only when a group of two or more children was built; every
            // other node is treated as a leaf.
            return filterDescriptionOrFilterExpression ?? CreateFilterExpression(filterData);
        }

        /// <summary>
        /// Converts a leaf node into handler input: the field code, the operator code and the value
        /// as a string.
        /// </summary>
        private static FilterDescriptionOrFilterExpression CreateFilterExpression(FilterData filterData)
        {
            // Zero and negative field codes are treated as "no condition" and produce an empty
            // expression.
            if (filterData.Field <= 0)
            {
                return new FilterDescriptionOrFilterExpression(null, FilterExpressions.Empty());
            }

            var field = (ElementProperties)filterData.Field;
            String value = null;
            if (filterData.Value != null)
            {
                // DateTime values are written in DateHandler.JSON_UTC_FORMAT, the exact pattern
                // DateHandler.ToDateTime parses back with ParseExact. Changing either one alone
                // makes date filters throw.
                if (filterData.Value is DateTime)
                {
                    value = ((DateTime)filterData.Value).ToString(DateHandler.JSON_UTC_FORMAT);
                }
                else
                {
                    value = filterData.Value.ToString();
                }
            }
            // The integer is cast without any check. A code missing from GetQueryFilterOperator's
            // switch throws there once the handler builds a description.
            var queryOperator = (QueryFilterOperator.Codes)filterData.Operator;
            var handler = GetHandler(field);

            // A field with no matching handler fails the whole build with an exception, and the
            // null handler stays cached.
            if (handler == null)
            {
                throw new Exception("Unknown field: " + field);
            }

            // Trimming happens here, once per leaf. A whitespace-only value therefore reaches the
            // handler as "", which StringHandler treats as blank and DateHandler as empty.
            return handler.Create(field, queryOperator, value == null ? null : value.Trim());
        }

        #endregion

        #region PUBLIC CACHE METHODS

        /// <summary>
        /// Double-checked lookup. The first read takes the same type lock as the writes, and the
        /// synchronized method repeats the check so that two threads missing at once fetch only once.
        /// </summary>
        public static T GetFromCache<T>(ElementProperties epField, IDictionary<ElementProperties, T> cache, IFetcher<T> fetcher)
        {
            T item;
            lock (typeof(NewFilterExpressionBuilder))
            {
                if (cache.TryGetValue(epField, out item))
                {
                    return item;
                }
            }

            // On a miss the lock is released and the synchronized method takes it again. For a
            // static method, Synchronized locks on the type object, the same object the lock
            // statement above uses.
            return SafeGetFromCache(epField, cache, fetcher);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private static T SafeGetFromCache<T>(ElementProperties epField, IDictionary<ElementProperties, T> cache, IFetcher<T> fetcher)
        {
            T item;
            if (cache.TryGetValue(epField, out item))
            {
                return item;
            }

            // The fetch runs while the lock is held, so it blocks all other cache reads. If Fetch
            // throws, nothing is stored and the exception propagates to the caller.
            item = fetcher.Fetch(epField);
            cache[epField] = item;

            return item;
        }

        /// <summary>
        /// The handler for a field is resolved once per field and reused by all later calls.
        /// </summary>
        public static IFilterHandler GetHandler(ElementProperties epField)
        {
            return GetFromCache(epField, handlersCache, HandlerFetcher.Instance);
        }

        /// <summary>
        /// May return null, which is cached too. BaseFilterHandler.Parse then uses the raw string
        /// as the value.
        /// </summary>
        public static IInputParser GetParser(ElementProperties epField)
        {
            return GetFromCache(epField, parsersCache, ParserFetcher.Instance);
        }

        /// <summary>
        /// Translates an operator code into the QueryFilterOperator instance that FilterDescription
        /// holds. Every code not listed below throws.
        /// </summary>
        public static QueryFilterOperator GetQueryFilterOperator(QueryFilterOperator.Codes queryOperator)
        {
            QueryFilterOperator filterOperator;
            switch (queryOperator)
            {
                case QueryFilterOperator.Codes.Begins:
                    filterOperator = QueryFilterOperator.Begins;
                    break;
                case QueryFilterOperator.Codes.Contains:
                    filterOperator = QueryFilterOperator.Contains;
                    break;
                case QueryFilterOperator.Codes.Ends:
                    filterOperator = QueryFilterOperator.Ends;
                    break;
                case QueryFilterOperator.Codes.Eq:
                    filterOperator = QueryFilterOperator.Eq;
                    break;
                case QueryFilterOperator.Codes.Ge:
                    filterOperator = QueryFilterOperator.Ge;
                    break;
                case QueryFilterOperator.Codes.Gt:
                    filterOperator = QueryFilterOperator.Gt;
                    break;
                case QueryFilterOperator.Codes.In:
                    filterOperator = QueryFilterOperator.In;
                    break;
                case QueryFilterOperator.Codes.Le:
                    filterOperator = QueryFilterOperator.Le;
                    break;
                case QueryFilterOperator.Codes.Lt:
                    filterOperator = QueryFilterOperator.Lt;
                    break;
                case QueryFilterOperator.Codes.Neq:
                    filterOperator = QueryFilterOperator.Neq;
                    break;
                case QueryFilterOperator.Codes.NotContains:
                    filterOperator = QueryFilterOperator.NotContains;
                    break;
                default:
                    throw new Exception("Unknown QueryFilterOperator.Codes: [" + queryOperator + "]");
            }
            return filterOperator;
        }

        /// <summary>
        /// Declared covariant (out T), so a fetcher of a derived type can be used wherever a
        /// fetcher of a base type is expected.
        /// </summary>
        public interface IFetcher<out T>
        {
            T Fetch(ElementProperties epField);
        }

        /// <summary>
        /// Resolves a field's handler in two steps: the factory supplies an object, and the runtime
        /// type of that object decides which singleton handler is returned.
        /// </summary>
        public class HandlerFetcher : IFetcher<IFilterHandler>
        {
            public static readonly IFetcher<IFilterHandler> Instance = new HandlerFetcher();

            public IFilterHandler Fetch(ElementProperties epField)
            {
                // Only the type of the returned object is used; none of its members are read here.
                var attr = FilterSupportedActionsHandlerFactory.GetHandler(epField);

                if (attr == null)
                {
                    Logger.Warn("We don't having a matching filter support for element property [" + epField + "]");
                    return null;
                }

                var fetchedType = attr.GetType();

                return Convert(fetchedType);
            }

            /// <summary>
            /// Checks run in order and the first IsAssignableFrom match wins. A type deriving from
            /// two of these bases gets the handler listed first.
            /// </summary>
            public IFilterHandler Convert(Type fetchedType)
            {
                if (typeof(NumericSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return NumericHandler.Instance;
                }

                if (typeof(MultipleNumericSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return MultipleNumericHandler.Instance;
                }

                if (typeof(BoolSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return BoolHandler.Instance;
                }

                if (typeof(AdSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return AdHandler.Instance;
                }

                if (typeof(StringSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return StringHandler.Instance;
                }

                if (typeof(ImageVersionSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return ImageVersionHandler.Instance;
                }

                if (typeof(TimeSpanSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return DurationHandler.Instance;
                }

                if (typeof(DateSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return DateHandler.Instance;
                }

                if (typeof(DisplayEnumSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return DisplayEnumHandler.Instance;
                }

            
                if (typeof(EventLongDescriptionSupportedActionsHandler).IsAssignableFrom(fetchedType))
                {
                    return EventLongDescriptionHandler.Instance;
                }

                // The warning and null result are cached per field by GetFromCache, so they are
                // not repeated for that field.
                Logger.Warn("We don't having a matching handler for type [" + fetchedType + "]");
                return null;
            }
        }

        public class ParserFetcher : IFetcher<IInputParser>
        {
            public static readonly IFetcher<IInputParser> Instance = new ParserFetcher();

            /// <summary>
            /// Delegates directly to the factory and adds no logging or conversion.
            /// </summary>
            public IInputParser Fetch(ElementProperties epField)
            {
                return InputParserFactory.GetParser(epField);
            }
        }

        /// <summary>
        /// Contract for turning one field, operator and string value into a description or
        /// expression. Parse and Split are exposed so subclasses can vary input conversion and list
        /// splitting separately.
        /// </summary>
        public interface IFilterHandler
        {
            FilterDescriptionOrFilterExpression Create(ElementProperties element, QueryFilterOperator.Codes queryOperator, string value);
            object Parse(ElementProperties element, string value);
            string[] Split(string value);
        }

        /// <summary>
        /// Default behaviour: parse the whole value once and return a single FilterDescription with
        /// the given operator.
        /// </summary>
        public abstract class BaseFilterHandler : IFilterHandler
        {
            public virtual FilterDescriptionOrFilterExpression Create(ElementProperties element, QueryFilterOperator.Codes queryOperator, string value)
            {
                return new FilterDescriptionOrFilterExpression(
                    CreateFilterDescription(
                        element,
                        queryOperator,
                        Parse(element, value)));
            }

            /// <summary>
            /// A null value stays null, without consulting the parser. With no parser for the
            /// field, the trimmed string itself becomes the value.
            /// </summary>
            public virtual object Parse(ElementProperties element, string value)
            {
                if (value == null)
                {
                    return null;
                }
                var parser = GetParser(element);
                if (parser != null)
                {
                    return parser.Parse(value);
                }
                return value;
            }

            public FilterDescription CreateFilterDescription(ElementProperties element, QueryFilterOperator.Codes queryOperator, object parsed)
            {
                return new FilterDescription(element, GetQueryFilterOperator(queryOperator), parsed);
            }

            /// <summary>
            /// Empty entries are removed, but the parts are not trimmed. "a,,b" gives ["a","b"],
            /// while "a, b" gives ["a"," b"].
            /// </summary>
            public virtual string[] Split(string value)
            {
                return value.Split(new[] { Splitter }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Adds list handling for the In operator: the value is split into parts, and each part
        /// becomes its own condition inside an OR.
        /// </summary>
        public abstract class MultipleBaseFilterHandler : BaseFilterHandler
        {
            public override FilterDescriptionOrFilterExpression Create(ElementProperties element, QueryFilterOperator.Codes queryOperator, string value)
            {
                if (queryOperator == QueryFilterOperator.Codes.In)
                {
                    // The value is split only for In; every other operator takes the single-value
                    // path in base.Create.
                    var strings = Split(value);
                    var newQueryOperator = GetOpreator();
                    var orFilter = FilterExpressions.Or();
                    foreach (var part in strings)
                    {
                        // Each part goes through Parse, so the field's parser converts it
                        // separately. For "1,2,3" with the default Eq operator this yields Or(Eq
                        // 1, Eq 2, Eq 3).
                        var parse = Parse(element, part);
                        if (AcceptPart(parse))
                        {
                            orFilter.FilterDescriptions.Add(CreateFilterDescription(element, newQueryOperator, parse));
                        }
                    }
                    // The display filter keeps the original In operator and the unsplit string, as
                    // given before splitting and parsing.
                    var displayFilter = CreateFilterDescription(element, queryOperator, value);
                    orFilter.DisplayFilter = displayFilter;
                    
                    return new FilterDescriptionOrFilterExpression(null, orFilter);
                }
                return base.Create(element, queryOperator, value);
            }

            /// <summary>
            /// Operator applied to each part of an In list. Eq here; StringHandler returns
            /// Contains.
            /// </summary>
            public virtual QueryFilterOperator.Codes GetOpreator()
            {
                return QueryFilterOperator.Codes.Eq;
            }

            /// <summary>
            /// Lets subclasses drop parsed parts. Here every part is kept.
            /// </summary>
            public virtual bool AcceptPart(object part)
            {
                return true;
            }
        }

        /// <summary>
        /// Adds nothing to BaseFilterHandler; HandlerFetcher.Convert returns this singleton for
        /// numeric fields. The same holds for the other subclasses that only declare Instance.
        /// </summary>
        public class NumericHandler : BaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new NumericHandler();
        }

        public class DisplayEnumHandler : BaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new DisplayEnumHandler();
        }

        public class BoolHandler : BaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new BoolHandler();
        }

        public class DurationHandler : BaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new DurationHandler();
        }

        public class ImageVersionHandler : BaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new ImageVersionHandler();

            /// <summary>
            /// A null value gives a description whose value is null, built without calling Parse.
            /// </summary>
            public override FilterDescriptionOrFilterExpression Create(ElementProperties element, QueryFilterOperator.Codes queryOperator, string value)
            {
                if (value == null)
                {
                    return new FilterDescriptionOrFilterExpression(CreateFilterDescription(element, queryOperator, null));
                }
                return base.Create(element, queryOperator, value);
            }
        }

        public class AdHandler : BaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new AdHandler();

            /// <summary>
            /// List values for this handler are pipe-separated, so commas inside a part stay in
            /// that part.
            /// </summary>
            public override string[] Split(string value)
            {
                return value.Split(new[] { PipeSplitter }, StringSplitOptions.RemoveEmptyEntries);
            }

            /// <summary>
            /// A null value becomes an empty string array. With In, the whole list goes into one In
            /// description whose value is a string array, not an OR of parts.
            /// </summary>
            public override FilterDescriptionOrFilterExpression Create(ElementProperties element, QueryFilterOperator.Codes queryOperator, string value)
            {
                if (value == null)
                {
                    return new FilterDescriptionOrFilterExpression(CreateFilterDescription(element, queryOperator, new string[0]));
                }

                if (queryOperator == QueryFilterOperator.Codes.In)
                {
                    var src = Split(value);

                    // Clone makes a separate array before the loop. dest therefore keeps the
                    // untrimmed parts and any empty-row text for display, while src is rewritten
                    // in place.
                    var dest = (String[])src.Clone();

                    for (int i = 0; i < src.Length; i++)
                    {
                        var d = src[i];
                        if (!String.IsNullOrEmpty(d))
                        {
                            src[i] = d = src[i].Trim();
                        }
                        // A part equal to the localized empty-row text stands for "no value" and
                        // is replaced by "". For "x | <empty-row text>" the src array becomes
                        // ["x",""].
                        if (Web.Common.L10n.General.MultipleSelectEmptyRowText.Equals(d))
                        {
                            src[i] = "";
                        }
                    }

                    // Single wraps the one In description so that a DisplayFilter can be attached;
                    // a bare description has no slot for one.
                    var filterExpression = FilterExpressions.Single(
                        CreateFilterDescription(element, queryOperator, src));
                    filterExpression.DisplayFilter = CreateFilterDescription(element, queryOperator, dest);
                    return new FilterDescriptionOrFilterExpression(null, filterExpression);
                }
                return base.Create(element, queryOperator, value);
            }
        }

        public class MultipleNumericHandler : MultipleBaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new MultipleNumericHandler();
        }

        public class EventLongDescriptionHandler : BaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new EventLongDescriptionHandler();
        }

        public class StringHandler : MultipleBaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new StringHandler();

            /// <summary>
            /// A blank value matches rows holding either "" or null, via Or(op "", op null). The
            /// display filter shows it as null.
            /// </summary>
            public override FilterDescriptionOrFilterExpression Create(ElementProperties element, QueryFilterOperator.Codes queryOperator, string value)
            {
                if (String.IsNullOrWhiteSpace(value))
                {
                    var eq = FilterExpressions.Or();
                    eq.FilterDescriptions.Add(CreateFilterDescription(element, queryOperator, ""));
                    eq.FilterDescriptions.Add(CreateFilterDescription(element, queryOperator, null));
                    var displayFilter = CreateFilterDescription(element, queryOperator, null);
                    eq.DisplayFilter = displayFilter;
                    return new FilterDescriptionOrFilterExpression(null, eq);
                }
                return base.Create(element, queryOperator, value);
            }

            /// <summary>
            /// In lists on string fields match by substring: In "ab,cd" becomes Or(Contains "ab",
            /// Contains "cd").
            /// </summary>
            public override QueryFilterOperator.Codes GetOpreator()
            {
                return QueryFilterOperator.Codes.Contains;
            }

            /// <summary>
            /// Drops parts that parse to null or "". The cast assumes the field's parser, if any,
            /// returns strings.
            /// </summary>
            public override bool AcceptPart(object part)
            {
                var str = (String)part;
                return !String.IsNullOrEmpty(str);
            }
        }

        /// <summary>
        /// Turns a single instant into a one-day range, so comparison operators act on whole days.
        /// </summary>
        public class DateHandler : BaseFilterHandler
        {
            public static readonly BaseFilterHandler Instance = new DateHandler();
            /// <summary>
            /// Quoted literals make the separators and trailing Z fixed, and fff means exactly
            /// three fraction digits. CreateFilterExpression writes DateTime values in this
            /// pattern.
            /// </summary>
            public static readonly String JSON_UTC_FORMAT = @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'";

            public override FilterDescriptionOrFilterExpression Create(ElementProperties element, QueryFilterOperator.Codes queryOperator, string value)
            {
                // A null or empty value gives a description with a null date, and nothing is
                // parsed.
                if (String.IsNullOrEmpty(value))
                {
                    return new FilterDescriptionOrFilterExpression(CreateFilterDescription(element, queryOperator, null));
                }

                // ToDateTime throws FormatException if the string does not match JSON_UTC_FORMAT
                // exactly.
                var date = ToDateTime(value);
                var dateStartOfDay = GetStartOfDay(date);
                var dateEndOfDay = GetEndOfDay(date);
                FilterDescriptionOrFilterExpression filterDescriptionOrFilterExpression;

                // If the value is midnight at the start of a day, Eq covers that midnight through
                // 23:59:59.9999999, and Neq covers everything outside that span.
                switch (queryOperator)
                {
                    case QueryFilterOperator.Codes.Eq:
                        filterDescriptionOrFilterExpression = new FilterDescriptionOrFilterExpression(
                            null,
                            FilterExpressions.And(
                                CreateFilterDescription(element, QueryFilterOperator.Codes.Ge, dateStartOfDay),
                                CreateFilterDescription(element, QueryFilterOperator.Codes.Le, dateEndOfDay)));
                        break;
                    case QueryFilterOperator.Codes.Neq:
                        filterDescriptionOrFilterExpression = new FilterDescriptionOrFilterExpression(
                            null,
                            FilterExpressions.Or(
                                CreateFilterDescription(element, QueryFilterOperator.Codes.Lt, dateStartOfDay),
                                CreateFilterDescription(element, QueryFilterOperator.Codes.Gt, dateEndOfDay)));
                        break;
                    case QueryFilterOperator.Codes.Ge:
                        filterDescriptionOrFilterExpression = new FilterDescriptionOrFilterExpression(
                            CreateFilterDescription(element, QueryFilterOperator.Codes.Ge, dateStartOfDay));
                        break;
                    case QueryFilterOperator.Codes.Le:
                        filterDescriptionOrFilterExpression = new FilterDescriptionOrFilterExpression(
                            CreateFilterDescription(element, QueryFilterOperator.Codes.Le, dateEndOfDay));
                        break;
                    // Gt uses the day's last tick, so the day itself is excluded and only later
                    // instants match. Likewise, Lt uses the first tick, so only earlier instants
                    // match.
                    case QueryFilterOperator.Codes.Gt:
                        filterDescriptionOrFilterExpression = new FilterDescriptionOrFilterExpression(
                            CreateFilterDescription(element, QueryFilterOperator.Codes.Gt, dateEndOfDay));
                        break;
                    case QueryFilterOperator.Codes.Lt:
                        filterDescriptionOrFilterExpression = new FilterDescriptionOrFilterExpression(
                            CreateFilterDescription(element, QueryFilterOperator.Codes.Lt, dateStartOfDay));
                        break;
                    // Any other operator compares against the parsed instant itself. An operator
                    // code missing from GetQueryFilterOperator throws here.
                    default:
                        filterDescriptionOrFilterExpression = new FilterDescriptionOrFilterExpression(
                            CreateFilterDescription(element, queryOperator, date));
                        break;
                }

                // Only Eq and Neq build composite expressions, so only they get a DisplayFilter.
                // It holds the original operator and the raw string instead of the two range
                // bounds.
                if (filterDescriptionOrFilterExpression.FilterExpression != null)
                {
                    filterDescriptionOrFilterExpression.FilterExpression.DisplayFilter = CreateFilterDescription(
                        element, queryOperator, value);
                }

                return filterDescriptionOrFilterExpression;
            }

            /// <summary>
            /// One tick short of the next day's start, so a Le bound includes the whole day. A
            /// value at 00:00:00.000 ends at 23:59:59.9999999.
            /// </summary>
            public DateTime GetEndOfDay(DateTime date)
            {
                return date.AddDays(1).AddTicks(-1);
            }

            /// <summary>
            /// Returns the value unchanged. The range is one day long only when the input is
            /// already at the start of that day; a later time shifts both ends by the same amount.
            /// </summary>
            public DateTime GetStartOfDay(DateTime date)
            {
                return date;
            }

            /// <summary>
            /// ParseExact with a null provider uses the current culture. The parsed value's Kind is
            /// then set to Utc without shifting its clock time.
            /// </summary>
            public DateTime ToDateTime(string value)
            {
                var parseExact = DateTime.ParseExact(value, JSON_UTC_FORMAT, null);
                parseExact = DateTime.SpecifyKind(parseExact, DateTimeKind.Utc);
                return parseExact;
            }
        }
        #endregion
    }
}
