/*
 * Writes an LRU cache's entries to a file stream and builds a new cache from such a stream. Each
 * entry is stored as a length-prefixed id, then a length-prefixed item, then the entry's size as a
 * four-byte word. Entries are written in list order, from least to most recently used.
 * Deserlialize replays them through Add in that same order, which restores the recency order, and
 * Add's eviction trims the result to the new pool limit.
 */
using System;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Stat;

namespace Ralsalia.Common.DataStructures
{
    public class SerializableLruCache<ID, T> : SimpleLruCache<ID, T>
        where T : class
    {
        public SerializableLruCache(uint maxPoolSize, CounterNames counterName) :
            base(maxPoolSize, counterName)
        {
        }

        public void Serlialize(IFileStream stream, Func<ID, byte[]> idSerializer, Func<T, byte[]> itemSerializer)
        {
            // Locking on items, the same object the base class locks on, stops entries from being
            // added, removed or reordered while the list is walked.
            lock (items)
            {
                // One four-byte scratch buffer is reused for every length and size word.
                byte[] intBuffer = new byte[sizeof(int)];
                foreach (LruListElement<ID> element in lruList)
                {
                    ID id = element.ID;
                    byte[] idData = idSerializer(id);
                    SerializeValue(stream, idData, intBuffer);

                    ItemWrapper<T> wrpper = items[id];
                    T item = wrpper.Item;
                    byte[] itemData = itemSerializer(item);
                    SerializeValue(stream, itemData, intBuffer);

                    uint size = element.Size;
                    DataUtils.WriteDword(size, intBuffer, 0);
                    stream.Write(intBuffer, 0, intBuffer.Length);
                }
            }
        }

        public static SerializableLruCache<ID, T> Deserlialize(uint maxPoolSize, CounterNames counterName, IFileStream stream, Func<byte[], int, ID> idDesrializer, Func<byte[], int, T> itemDesrializer)
        {
            byte[] intBuffer = new byte[sizeof(int)];
            byte[] buffer = new byte[1024];

            SerializableLruCache<ID, T> res = new SerializableLruCache<ID, T>(maxPoolSize, counterName);

            // offset counts the bytes consumed so the loop ends at the stream's length, so reading
            // starts at position zero.
            int offset = 0;
            while (offset < stream.Length)
            {
                // The deserializer gets the shared buffer and the valid length. The buffer can be
                // longer than len because it is reused across parts.
                int len = GetSerializedDataPart(stream, intBuffer, ref offset, ref buffer);
                ID id = idDesrializer(buffer, len);

                len = GetSerializedDataPart(stream, intBuffer, ref offset, ref buffer);
                T item = itemDesrializer(buffer, len);

                stream.Read(intBuffer, 0, intBuffer.Length);
                int size = DataUtils.ReadDword(intBuffer, 0);
                offset += sizeof(int);

                res.Add(id, item, (uint)size);
            }

            return res;
        }

        /// <summary>
        /// Reads a four-byte length and then that many bytes, and advances offset by four plus the
        /// length. A part larger than buffer replaces it: a 3000-byte item swaps the 1024-byte
        /// buffer for a 3000-byte one, which later parts then reuse.
        /// </summary>
        private static int GetSerializedDataPart(IFileStream stream, byte[] intBuffer, ref int offset, ref byte[] buffer)
        {
            stream.Read(intBuffer, 0, intBuffer.Length);
            var size = DataUtils.ReadDword(intBuffer, 0);
            offset += sizeof(int);
            if (size > buffer.Length)
            {
                buffer = new byte[size];
            }

            stream.Read(buffer, 0, size);
            offset += size;

            return size;
        }

        /// <summary>
        /// Writes the length word and then the bytes, the layout GetSerializedDataPart reads back.
        /// </summary>
        private void SerializeValue(IFileStream outputStream, byte[] data, byte[] intBuffer)
        {
            DataUtils.WriteDword(data.Length, intBuffer, 0);
            outputStream.Write(intBuffer, 0, intBuffer.Length);
            outputStream.Write(data, 0, data.Length);
        }
    }
}
