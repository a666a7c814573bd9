/*
 * Builds the user-area include directory list from the container's desktop policy. The static
 * entry makes a new instance per call, so the result list always starts empty. Each include path
 * loses its trailing slash, is macro-expanded, and every expansion is appended in order. A null
 * policy yields an empty array.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class UserAreaLore
    {
        public static string[] GetUserAreaIncludeDirs()
        {
            return new UserAreaLore().Go();
        }

        private IContainer container;
        private IMacroExpander expander;
        private readonly List<string> result = new List<string>();

        private UserAreaLore()
        {
            container = T.Self.GetContainer();
            expander = T.Self.CreateMacroExpander();
        }

        private string[] Go()
        {
            DesktopPolicy policy = container.Policy;
            if (policy == null)
                return new string[0];
            RulesDirectory[] userAreaIncludes = policy.UserArea.IncludeList;
            foreach (var userArea in userAreaIncludes)
            {
                AddToResult(userArea.path);
            }
            return result.ToArray();
        }

        private void AddToResult(string path)
        {
            string normPath = PathUtils.RemoveTrailingSlash(path);
            // One input path may expand to several paths or none; duplicates across entries are
            // kept.
            string[] expanded = expander.Expand(normPath);
            result.AddRange(expanded);
        }
    }
}
