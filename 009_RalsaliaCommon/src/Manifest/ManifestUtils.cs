namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Tests of a node's content flags and operation.
    /// </summary>
    public static class ManifestUtils
    {
        public static bool IsContentData(ManifestContent content)
        {
            return (content & ManifestContent.Data) != 0;
        }

        public static bool IsContentMeta(ManifestContent content)
        {
            return (content & ManifestContent.Meta) != 0;
        }

        public static bool IsContentBoth(ManifestContent content)
        {
            return (content & ManifestContent.Both) == ManifestContent.Both;
        }

        public static bool IsContentOffline(ManifestContent content)
        {
            return (content & ManifestContent.Offline) != 0;
        }

        public static bool IsContentNone(ManifestContent content)
        {
            return content == ManifestContent.None;
        }

        public static void RemoveContentData(ref ManifestContent content)
        {
            content &= ~ManifestContent.Data;
        }

        public static void RemoveContentMeta(ref ManifestContent content)
        {
            content &= ~ManifestContent.Meta;
        }

        public static bool IsOperationAddOrUpdate(ManifestOperation op)
        {
            return op == ManifestOperation.Add || op == ManifestOperation.Update;
        }
    }
}
