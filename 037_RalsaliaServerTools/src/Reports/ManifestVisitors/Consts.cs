/*
 * Shared path-handling constants: a case-insensitive map from user-profile root folder names to
 * the %USER% placeholder, two folder depth levels, and a drive-root prefix.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.Reports.ManifestVisitors
{
    internal class Consts
    {
        public static readonly Dictionary<String, String> NextFolderGlobalName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "users", GlovalUserFolderName },
            { "documents and settings", GlovalUserFolderName}
        };

        public const int UsersSubFoldersLevel = 7;
        public const int NonUsersSubFoldersLevel = 3;

        public const string RootFolderPathPrefix = ":\\";
        public const string GlovalUserFolderName = "%USER%";

    }
}
