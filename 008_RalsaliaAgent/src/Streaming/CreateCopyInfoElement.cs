using Ralsalia.Common.Manifest;

namespace Ralsalia.Agent.Streaming
{
    /// <summary>
    /// One place a duplicate is copied to: the entry's type and its path.
    /// </summary>
    public class CreateCopyInfoElement
    {
        public CreateCopyInfoElement(EntryType type, string path)
        {
            Type = type;
            Path = path;
        }

        public EntryType Type { get; private set; }

        public string Path { get; private set; }
    }
}
