using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Wraps each column of a projected row in the serializable wrapper whose ResultType is the
    /// value's type (int, long, double, string); any other value, null included, goes in an
    /// ObjectWrapper.
    /// </summary>
    public class ProjectionTransformer : IProjectionTransformer
    {
        private static readonly IDictionary<Type, Type> wrapperTypes = typeof(ProjectionTypeWrapperBase).Assembly.GetTypes()
            .Where(t => typeof(ProjectionTypeWrapperBase).IsAssignableFrom(t) && !t.IsAbstract)
            .SelectMany(t => t.GetCustomAttributes(typeof(ResultTypeAttribute), false).Cast<ResultTypeAttribute>()
                .Select(a => new { a.Type, Wrapper = t }))
            .ToDictionary(x => x.Type, x => x.Wrapper);

        public QueryProjectionsResult WrapToSerializableType(IEnumerable<object> objs)
        {
            return new QueryProjectionsResult { ColumnValues = objs.Select(Wrap).ToArray() };
        }

        public QueryProjectionsResult WrapToSerializableType(object obj)
        {
            return new QueryProjectionsResult { ColumnValues = new[] { Wrap(obj) } };
        }

        private static ProjectionTypeWrapperBase Wrap(object value)
        {
            Type wrapper;
            if (value == null || !wrapperTypes.TryGetValue(value.GetType(), out wrapper))
            {
                return new ObjectWrapper(value);
            }
            return (ProjectionTypeWrapperBase)Activator.CreateInstance(wrapper, value);
        }
    }
}
