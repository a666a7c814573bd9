namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The cached hash digests per manifest node, as IFileRegistry hands them out.
    /// </summary>
    public interface IHashDigestDataPerNodeCache
    {
    }
}
