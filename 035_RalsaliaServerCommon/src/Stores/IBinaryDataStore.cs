/*
 * Stores a byte payload and reads it back. StoreData returns a bool, and GetData takes no key.
 */
namespace Ralsalia.Server.Common.Stores
{
    public interface IBinaryDataStore
    {
        bool StoreData(byte[] payload);
        byte[] GetData();
    }
}
