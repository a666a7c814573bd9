using System;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using System.Collections.Generic;

namespace Ralsalia.Management.ClientLogic
{
    /// <summary>
    /// Static toolbox class for <see cref="IManagementTreeNode"/>.
    /// </summary>
    /// <remarks>
    /// Basically shortcuts to accessing the specially built object found
    /// in <see cref="IManagementTreeNode.Tag"/>.
    /// </remarks>
    public static class ScopeNodeUtils
    {
        /// <summary>
        /// Gets the specified property, or <c>null</c> in case the property doesn't exist.
        /// </summary>
        /// <param name="scopeNode">The scopeNode.</param>
        /// <param name="key">The key.</param>
        /// <returns> The retreived value if found. </returns>
        public static string GetProperty(IManagementTreeNode scopeNode, NodeTagProperties key)
        {
            // A null node reads as a missing property, not an error.
            if (scopeNode == null)
            {
                return null;
            }

            // A tag that is not this dictionary type is treated as having no properties.
            Dictionary<NodeTagProperties, string> dictTag = scopeNode.Tag as Dictionary<NodeTagProperties, string>;
            if (dictTag == null)
            {
                return null;
            }

            return !dictTag.ContainsKey(key) ? null : dictTag[key];
        }

        /// <summary>
        /// Sets the specified property.
        /// </summary>
        /// <param name="scopeNode">The scopeNode.</param>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public static void SetProperty(IManagementTreeNode scopeNode, NodeTagProperties key, string value)
        {
            if (scopeNode == null)
            {
                return;
            }

            object tag = scopeNode.Tag;
            // A node with no tag gets a new dictionary on its first write.
            if (tag == null)
            {
                scopeNode.Tag = new Dictionary<NodeTagProperties, string>();
            }

            Dictionary<NodeTagProperties, string> dictTag = scopeNode.Tag as Dictionary<NodeTagProperties, string>;
            // A tag of any other type is never overwritten, so values set by other code are kept;
            // the write fails instead.
            if (dictTag == null)
            {
                throw new InvalidOperationException("ScopeNode Tag is not dictionary");
            }

            // The indexer adds the key or replaces an existing value.
            dictTag[key] = value;
        }
    }
}
