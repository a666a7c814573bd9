using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common.WebEnv;
using Web.Management.Core.Serializer;

namespace Web.Management.Controllers
{
    /// <summary>
    /// Base controller class represents the decorated set of communications required for the execution of the management site.
    /// </summary>
    /// <seealso cref="System.Web.Http.ApiController" />
    public class BaseApiController : ApiController
    {
        //--------------------------------------- members ------------------------------------------
        /// <summary>
        /// The logger
        /// </summary>
        protected readonly ILogger logger;

        /// <summary>
        /// The web acess to machine object
        /// </summary>
        public readonly IWebEnv webEnvObj;

        /// <summary>
        /// The default JSON formatter
        /// </summary>
        protected static readonly MediaTypeFormatter DefaultJsonFormatter = new JsonMediaTypeFormatter { SerializerSettings = SerializationSettings.DefaultSettings };

        //--------------------------------------- constructor --------------------------------------

        /// <summary>
        /// Initializes an instance of <see cref="BaseApiController" />.
        /// </summary>
        public BaseApiController() : this(RealWebEnv.Instance)
        {
            // The webEnv chain runs first, so the logger is set only on this path; an instance
            // built with the IWebEnv constructor has a null logger.
            logger = LogFactory.GetLogger(GetType());
        }

        /// <summary>
        /// Initializes an instance of <see cref="BaseApiController" />.
        /// </summary>
        /// <param name="webEnv"> The web env abstraction.</param>
        /// <exception cref="System.ArgumentNullException">webEnv</exception>
        public BaseApiController(IWebEnv webEnv)
        {
            // This check guards the dependency that every caller of the second constructor must
            // supply.
            if (webEnv == null)
            {
                throw new ArgumentNullException("webEnv");
            }
            this.webEnvObj = webEnv;
        }

        /// <summary>
        /// Gets the count value.
        /// </summary>
        /// <param name="projectionsResult">The projections result.</param>
        /// <returns>System.Int32.</returns>
        protected int GetCountValue(IQueryPage<QueryProjectionsResult> projectionsResult)
        {
            // This expects a projection whose first row and first column hold an Int32 count, for
            // example a page from a count query.
            return (int)projectionsResult.Elements[0].ColumnValues[0].GetValue();
        }

        /// <summary>
        /// Gets the page properties.
        /// </summary>
        /// <param name="gridParams">The grid parameters.</param>
        /// <returns>PageProperties.</returns>
        protected PageProperties GetPageProperties(Web.Management.Core.Search.GridParams gridParams)
        {
            FilterExpression filter = Core.Search.NewFilterExpressionBuilder.BuildFilterExpression(gridParams);
            // Only an exact "ASC" sorts ascending; any other value, including "asc" or null, sorts
            // descending.
            SortDescription sortDescription = new SortDescription(gridParams.Sort, gridParams.Dir == "ASC" ? ElementsOrder.ASCENDING : ElementsOrder.DESCENDING);
            // Page and Limit are copied through as they are, with no range checks here.
            PageProperties page = new PageProperties
            {
                PageIndex = gridParams.Page,
                PageSize = gridParams.Limit,
                SortDescription = sortDescription,
                Filter = filter
            };
            return page;
        }

        /// <summary>
        /// Adds the additonal filter to grid parameters.
        /// </summary>
        /// <param name="gridParams">The grid parameters.</param>
        /// <param name="addtionalFilter">The addtional filter.</param>
        /// <returns>GridParams.</returns>
        protected Core.Search.GridParams AddAdditonalFilterToGridParams(Core.Search.GridParams gridParams, Web.Management.Core.Search.FilterData addtionalFilter)
        {
            // When a filter already exists, both filters are wrapped under an AND node, with the
            // extra filter listed first.
            var filterData = gridParams.FilterData;
            if (filterData != null)
            {
                Core.Search.FilterData newFilter = new Core.Search.FilterData()
                {
                    Field = Core.Search.NewFilterExpressionBuilder.And,
                    Children = new[] { addtionalFilter, filterData }
                };
                gridParams.FilterData = newFilter;
            }
            else
            {
                // With no existing filter, the extra filter is used directly, without an AND
                // wrapper.
                gridParams.FilterData = addtionalFilter;
            }
            return gridParams;
        }

        /// <summary>
        /// Tell if the specific controller is RestApi controller or not
        /// </summary>
        /// <returns></returns>
        public virtual bool IsRestApiController()
        {
            // Returns false by default; controllers that serve the REST API override it.
            return false;
        }

        /// <summary>
        /// Create a Json representation of the Object type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj">Object to convert to json</param>
        /// <returns></returns>
        protected ObjectContent GetJsonContent<T>(T obj)
        {
            // This uses a new formatter with default settings rather than DefaultJsonFormatter, so
            // the shared SerializationSettings do not apply here.
            JsonMediaTypeFormatter typeFormatter = new JsonMediaTypeFormatter();
            return GetObjectContent(obj, typeFormatter, JsonMediaTypeFormatter.DefaultMediaType);
        }

        /// <summary>
        /// convert an object to seriallized content
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj">Object to serialize</param>
        /// <param name="typeFormatter">The serialize media type formatter</param>
        /// <param name="mediaType">The content media type</param>
        /// <returns></returns>
        protected ObjectContent GetObjectContent<T>(T obj, MediaTypeFormatter typeFormatter, MediaTypeHeaderValue mediaType)
        {
            T classObject = obj;
            // The content type is fixed to the static type T, not the runtime type of obj.
            return new ObjectContent(typeof(T), classObject, typeFormatter, mediaType);
        }
    }
}
