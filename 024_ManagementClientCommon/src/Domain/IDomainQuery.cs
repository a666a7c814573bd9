using Ralsalia.Common.Filter;

namespace Management.ClientCommon.Domain
{
    /// <summary>
    /// This is a marker interface for a type that queries objects from a domain. This is more
    /// convient then having to pass the complex type Filter.IQueryPage over the entire solution. 
    /// </summary>
    public interface IDomainQuery<T, TS>
    {
        /// <summary>
        /// Returns the page selected by pageProperties.
        /// </summary>
        IQueryPage<T> NextElements(ConsolePageProperties pageProperties);

        /// <summary>
        /// Fetches elements by id; ids have the id type TS.
        /// </summary>
        IQueryResult<T> GetElements(System.Collections.Generic.IList<TS> ids);

        /// <summary>
        /// Returns the page that contains anchorId, so a view can jump to that element.
        /// </summary>
        IQueryPage<T> GetElementsPageOf(ConsolePageProperties pageProperties, TS anchorId);
    }

    public interface IQueryResult<T>
    {
        System.Collections.Generic.IList<T> Elements { get;}
    }
}
