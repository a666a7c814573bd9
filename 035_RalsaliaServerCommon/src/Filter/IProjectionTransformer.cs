using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter {
	/// <summary>
	/// Represents an object which wraps projection results into a serializable type.
	/// </summary>
	public interface IProjectionTransformer {
		/// <summary>
		/// One overload takes a sequence of results and the other a single result. Both produce the
		/// same serializable type.
		/// </summary>
		QueryProjectionsResult WrapToSerializableType(IEnumerable<object> objs);
		QueryProjectionsResult WrapToSerializableType(object obj);
	}
}
