using System;

namespace Web.Management.Models.Rvm.Ver1_0.Exceptions
{
    /// <summary>
    /// No source VM has the given id; the REST controllers answer it with 404.
    /// </summary>
    public class SourceVmNotFoundException : Exception
    {
        public SourceVmNotFoundException(Guid id)
            : base(string.Format("Source VM {0} was not found", id))
        {
        }
    }
}
