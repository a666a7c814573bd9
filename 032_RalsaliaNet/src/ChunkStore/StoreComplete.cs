/*
 * Callback signature that carries only an IoStatus result for a store.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.ChunkStore
{
    public delegate void StoreComplete(IoStatus status);
}
