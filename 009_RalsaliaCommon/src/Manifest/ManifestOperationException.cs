using System;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// A manifest operation met a node it cannot apply, such as a delta entry with an operation
    /// the operation does not allow.
    /// </summary>
    public class ManifestOperationException : Exception
    {
        public ManifestOperationException(string message, ManifestNode node)
            : base(message + ": " + node.Path)
        {
        }
    }
}
