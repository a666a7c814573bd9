namespace Ralsalia.Common.Permissions
{
    /// <summary>
    /// The names of the transfer permissions, as event texts insert them.
    /// </summary>
    public static class PermissionKeysString
    {
        public const string Download = "Download";
    }
}
