/*
 * Keeps one page of domain elements fetched through a query and reports, for each page load or
 * refresh, which elements were added, removed or changed compared with the page shown before.
 * PagingModel writes the wanted page index into the shared ConsolePageProperties, asks the query
 * for that page, replaces its element list and writes back the index the query actually returned.
 * Each load copies the old list first and hands the old and new copies to PageChange. Its
 * ListChange base matches elements by an identity key and compares matched pairs with a content
 * comparer. Sort, filter and quick-search settings live only in the page properties and take
 * effect on the next query.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Domain;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
	/// <summary>
	/// The diff is worked out once in the constructor; the Added, Removed and Changed getters build
	/// a new list from the stored indices on each call.
	/// </summary>
	public class ListChange<TS> where TS : class
	{
		private readonly IList<int> addedIndices;
		private readonly IList<int> removedIndices;
		private readonly IList<int> changedIndices;

		private readonly IList<TS> elementsAfterChange;
		private readonly IList<TS> elementsBeforeChange;

		/// <summary>
		/// Both dictionaries are keyed by the identity comparer's long hash, so two elements count
		/// as the same item only when that key matches.
		/// </summary>
		private readonly Dictionary<long, TS> elementsBeforeDictionary = new Dictionary<long, TS>();
		private readonly Dictionary<long, TS> elementsAfterDictionary = new Dictionary<long, TS>();

		protected static readonly ILogger logger = LogFactory.GetLogger( typeof (ListChange<TS>) );
		private readonly IEqualityComparer<TS> contentComparer;
		private readonly IIdentityComparer<TS> identityComparer;

		public ListChange( IIdentityComparer<TS> identityComparer, IEqualityComparer<TS> contentComparer, IList<TS> elementsBeforeChange, IList<TS> elementsAfterChange )
		{
			this.identityComparer = identityComparer;
			this.contentComparer = contentComparer;

			this.elementsBeforeChange = elementsBeforeChange;
			this.elementsAfterChange = elementsAfterChange;

			AddToDictionary( elementsBeforeChange, elementsBeforeDictionary, "elementsBeforeDictionary" );
			AddToDictionary( elementsAfterChange, elementsAfterDictionary, "elementsAfterDictionary" );

			// Example: before [A,B,C] and after [B',C,D], where B' shares B's key but differs in
			// content, give removed [0] (A), added [2] (D) and changed [0] (B'); each index points
			// into the list its element came from.
			removedIndices = GetDeltaIndices( elementsBeforeChange, elementsAfterDictionary );
			addedIndices = GetDeltaIndices( elementsAfterChange, elementsBeforeDictionary );
			changedIndices = GetChangedIndices( elementsBeforeDictionary, elementsAfterChange );
		}

		/// <summary>
		/// Null elements are skipped with a warning. When two elements share a key, the first stays
		/// in the dictionary and the later one is only logged, so lookups never find it.
		/// </summary>
		private void AddToDictionary( IEnumerable<TS> elementsList, IDictionary<long, TS> elementsDictionary, string dictionaryName)
		{
			foreach ( TS element in elementsList )
			{
				if ( element == null )
				{
					logger.WarnFormat( "one of the elements in {0} is NULL", dictionaryName );
					continue;
				}

				var hashCode = identityComparer.GetHashCode( element );
				try
				{
					elementsDictionary.Add( hashCode, element );
				}
				catch ( Exception ex )
				{
					// Dictionary.Add throws ArgumentException for a key already present; any other
					// exception is logged as well, and the loop goes on with the next element.
					if ( ex.GetType().Equals( typeof ( ArgumentException ) ) )
					{
						logger.ErrorFormat("Elements in {0} hash have the same key: {1}, existing element:{2}, new element:{3}",dictionaryName, hashCode,
						                   elementsDictionary[hashCode], element);
					}
					else
					{
						logger.Error( "error while adding to dictionaries", ex );
					}
				}
			}
		}

		public IList<TS> Added
		{
			get { return GetElements( elementsAfterChange, addedIndices ); }
		}

		public IList<TS> Removed
		{
			get { return GetElements( elementsBeforeChange, removedIndices ); }
		}

		public IList<TS> Changed
		{
			get { return GetElements( elementsAfterChange, changedIndices ); }
		}

		public IList<TS> PageElementsAfterChange
		{
			get { return elementsAfterChange; }
		}

		private static IList<TS> GetElements( IList<TS> list, IEnumerable<int> indices )
		{
			IList<TS> subElements = new List<TS>();
			foreach ( int addedIndex in indices )
			{
				subElements.Add( list[addedIndex] );
			}
			return subElements;
		}

		/// <summary>
		/// Returns the positions in the list whose key has no entry in the other side's dictionary;
		/// it is called once each way to get removed and added.
		/// </summary>
		private List<int> GetDeltaIndices( IList<TS> before, IDictionary<long, TS> after )
		{
			var indices = new List<int>();
			for ( int i = 0; i < before.Count; i++ )
			{
				if ( !Contains( after, before[i] ) )
				{
					indices.Add( i );
				}
			}

			return indices;
		}

		/// <summary>
		/// Only elements found on both sides are compared, so an added element is never also
		/// reported as changed.
		/// </summary>
		private List<int> GetChangedIndices( IDictionary<long, TS> before, IList<TS> after )
		{
			var indices = new List<int>();
			for ( int i = 0; i < after.Count; i++ )
			{
				TS beforeItem = Find( before, after[i] );
				if ( beforeItem != null && !contentComparer.Equals( beforeItem, after[i] ) )
				{
					indices.Add( i );
				}
			}

			return indices;
		}

		private bool Contains( IDictionary<long, TS> list, TS item )
		{
			return Find( list, item ) != null;
		}

		/// <summary>
		/// Returns null when the key is missing, because TS is a reference type and TryGetValue
		/// leaves the default.
		/// </summary>
		private TS Find( IDictionary<long, TS> dictionary, TS item )
		{
			TS item1;
			dictionary.TryGetValue( identityComparer.GetHashCode( item ), out item1 );
			return item1;
		}
	}

	public class PagingModel<T, TS> : IPagingModel<T> where T : class
	{
		private readonly List<T> elements;
		private readonly ConsolePageProperties pageProperties;
		private readonly IDomainQuery<T, TS> query;

		public PagingModel( IDomainQuery<T, TS> query, ConsolePageProperties pageProperties, IIdentityComparer<T> identityComparer, IEqualityComparer<T> contentComparer, IIdentityExtractor<T, TS> identityExtractor, IObjectCopier<T> objectCopier )
		{
			this.query = query;
			ObjectCopier = objectCopier;
			this.pageProperties = pageProperties;
			// Every model starts on page one whatever the passed properties held; the page size
			// only sets the list's initial capacity.
			pageProperties.PageIndex = 1;
			elements = new List<T>( pageProperties.PageSize );
			IdentityComparer = identityComparer;
			ContentComparer = contentComparer;
			IdentityExtractor = identityExtractor;
		}

		public IIdentityComparer<T> IdentityComparer { get; set; }
		public IEqualityComparer<T> ContentComparer { get; set; }
		public IObjectCopier<T> ObjectCopier { get; set; }
		public IIdentityExtractor<T, TS> IdentityExtractor { get; set; }

		/// <summary>
		/// AsReadOnly wraps the live list, so callers see later page loads instead of a snapshot.
		/// </summary>
		public IList<T> Elements
		{
			get
			{
				lock ( this )
				{
					return elements.AsReadOnly();
				}
			}
		}

		public void ResetPageIndex()
		{
			pageProperties.PageIndex = 1;
		}

		/// <summary>
		/// These setters only change the shared page properties; nothing is queried again until a
		/// navigation or refresh call.
		/// </summary>
		public ElementProperties SortBy
		{
			get { return pageProperties.SortBy; }
			set { pageProperties.SortBy = value; }
		}

		public ElementsOrder Order
		{
			get { return pageProperties.Order; }
			set { pageProperties.Order = value; }
		}

		public FiltersControlRows UserFilter
		{
			get { return pageProperties.UserFilter; }
			set { pageProperties.UserFilter = value; }
		}

		public FilterExpression ApplicationFilter
		{
			get { return pageProperties.ApplicationFilter; }
			set { pageProperties.ApplicationFilter = value; }
		}

		public FilterExpression QuickSearch
		{
			get { return pageProperties.QuickSearch; }
			set { pageProperties.QuickSearch = value; }
		}

		public string QuickSearchString
		{
			get { return pageProperties.QuickSearchString; }
			set { pageProperties.QuickSearchString = value; }
		}

		public IPageChange<T> FirstPage()
		{
			pageProperties.PageIndex = 1;
			return GetNextPage();
		}

		public IPageChange<T> LastPage()
		{
			// Int32.MaxValue asks the query for the last page, and the index the query actually
			// returns is written back by SetRefreshPageParams.
			pageProperties.PageIndex = Int32.MaxValue;
			return GetNextPage();
		}

		public IPageChange<T> NextPage()
		{
			lock ( this )
			{
				pageProperties.PageIndex += 1;
				return GetNextPage();
			}
		}

		/// <summary>
		/// Reloads whatever page PageIndex currently names. The old list is copied before the call
		/// because elements is cleared afterwards.
		/// </summary>
		private IPageChange<T> GetNextPage()
		{
			var elementsBeforeChange = new List<T>( elements );
			IQueryPage<T> queryPage = null;
			try
			{
				queryPage = query.NextElements( pageProperties );
			}
			catch (Exception ex)
			{
				// If the query throws, the message goes to the console and the exception
				// propagates before elements is cleared, so the current page stays as it was.
				Console.WriteLine( ex.Message );
				throw;
			}
			elements.Clear();
			elements.InsertRange( 0, queryPage.Elements );
			// Storing the returned index keeps the next NextPage or PrevPage relative to the page
			// actually shown, for example after an out-of-range request.
			SetRefreshPageParams( queryPage.PageIndex );
			return CreatePageChange( elementsBeforeChange, queryPage.PageCount, queryPage.PageIndex, queryPage.TotalElements, queryPage.NextPageAvailable );
		}

		public IPageChange<T> PrevPage()
		{
			lock ( this )
			{
				// On page one the index stays at 1 and the first page is simply loaded again.
				if ( pageProperties.PageIndex > 1 )
				{
					pageProperties.PageIndex -= 1;
				}
				return GetNextPage();
			}
		}

		public IPageChange<T> GoToPage( int pageIndex )
		{
			lock ( this )
			{
				pageProperties.PageIndex = pageIndex;
				return GetNextPage();
			}
		}

		/// <summary>
		/// Loads the page that holds the anchor, found by its extracted identity, and takes that
		/// page's index as current.
		/// </summary>
		public IPageChange<T> GetPageOf( T anchor )
		{
			var elementsBeforeChange = new List<T>( elements );
			IQueryPage<T> queryPage = query.GetElementsPageOf( pageProperties, IdentityExtractor.ExtractIdentity( anchor ) );
			elements.Clear();
			elements.InsertRange( 0, queryPage.Elements );
			SetRefreshPageParams( queryPage.PageIndex );
			return CreatePageChange( elementsBeforeChange, queryPage.PageCount, queryPage.PageIndex, queryPage.TotalElements, queryPage.NextPageAvailable );
		}

		public IPageChange<T> RunLastQuery()
		{
			return GetNextPage();
		}

		public IPageChange<T> RefreshPage( bool refreshWithOriginalQuery )
		{
			lock ( this )
			{
				// Runs the page query again when the list is empty and refreshWithOriginalQuery is
				// false, or when refreshWithOriginalQuery is set on page one. Every other case
				// reloads the current elements by id and leaves PageIndex as it is.
				if ( elements.Count == 0 || refreshWithOriginalQuery )
				{
					if ( !refreshWithOriginalQuery || pageProperties.PageIndex == 1 )
					{
						return RunLastQuery();
					}
				}

				var elementsBeforeChange = new List<T>( elements );
				List<TS> elementIds = ExtractIds( elements );
				IQueryResult<T> queryResults = query.GetElements( elementIds );
				elements.Clear();
				elements.InsertRange( 0, queryResults.Elements );
				return CreatePageChange( elementsBeforeChange );
			}
		}

		private List<TS> ExtractIds( ICollection<T> elms )
		{
			var ids = new List<TS>( elms.Count );

			foreach ( T element in elms )
			{
				ids.Add( IdentityExtractor.ExtractIdentity( element ) );
			}

			return ids;
		}

		/// <summary>
		/// Both lists given to the change are copies, so later loads into elements don't alter a
		/// change that was already returned.
		/// </summary>
		private PagingModel<T,TS>.PageChange<T> CreatePageChange( IList<T> elementsBeforeChange, int pageCount, int pageIndex, int totalElements, bool nextPageAvailable )
		{
			var change = new PageChange<T>( IdentityComparer, ContentComparer, elementsBeforeChange, new List<T>( elements ) )
			{
				PageCount = pageCount,
				PageIndex = pageIndex,
				TotalElements = totalElements,
				NextPageAvailable = nextPageAvailable
			};
			return change;
		}

		private PagingModel<T,TS>.PageChange<T> CreatePageChange( IList<T> elementsBeforeChange )
		{
			// An id-based refresh has no paging data, so the change reports page 1 of 1, the old
			// element count as the total and no next page.
			return CreatePageChange( elementsBeforeChange, 1, 1, elementsBeforeChange.Count, false );
		}

		private void SetRefreshPageParams( int pageIndex )
		{
			pageProperties.PageIndex = pageIndex;
		}

		/// <summary>
		/// Exposes the ListChange diff under the page-change names, together with the page figures
		/// copied from the query result.
		/// </summary>
		public class PageChange<TU> : ListChange<TU>, IPageChange<TU>
			where TU : class
		{
			public PageChange( IIdentityComparer<TU> identityComparer, IEqualityComparer<TU> contentComparer, IList<TU> elementsBeforeChange, IList<TU> elementsAfterChange )
				: base( identityComparer, contentComparer, elementsBeforeChange, elementsAfterChange )
			{
			}

			public IList<TU> PageChangedElements
			{
				get { return Changed; }
			}

			public IList<TU> PageRemovedElements
			{
				get { return Removed; }
			}

			public IList<TU> PageAddedElements
			{
				get { return Added; }
			}

			public int PageCount { get; set; }
			public int PageIndex { get; set; }
			public int TotalElements { get; set; }
			public bool NextPageAvailable { get; set; }
		}
	}
}
