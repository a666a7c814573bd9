/*
 * Wraps a sequence of projection descriptions for binary and data-contract serialization. The
 * constructor keeps the caller's sequence object as given, so a lazily built sequence is
 * enumerated again on every ToString.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralsalia.Common.Filter
{
    [Serializable]
    [DataContract]
    public class ProjectionExpression
    {
        [DataMember]
        public IEnumerable<ProjectionDescription> ProjectionDescriptions { get; set; }

        public ProjectionExpression(IEnumerable<ProjectionDescription> projectionDescriptions)
        {
            ProjectionDescriptions = projectionDescriptions;
        }

        #region Overrides of Object

        public override string ToString()
        {
            // Each description's bracketed form is joined with commas, and the whole list is
            // wrapped in square brackets.
            return string.Format("[{0}]", StringUtils.EnumerableToString(ProjectionDescriptions, ","));
        }

        #endregion
    }
}
