/*
 * Holds items up to a total size budget and evicts the least recently used ones first. A
 * dictionary maps each id to a wrapper that holds the item and its node in a linked list. The list
 * runs from least recently used at the head to most recent at the tail, and each node carries its
 * entry's size. Get, Add and Remove all go through Touch, which moves a found entry to the tail.
 * The running total is mirrored into a shared statistics counter.
 */
using System.Collections.Generic;
using Ralsalia.Common.Stat;

namespace Ralsalia.Common.DataStructures
{
    public class SimpleLruCache<ID, T> : ISimpleLruCache<ID, T>
        where T : class
    {
        #region internal types
        /// <summary>
        /// Links an item to its list node so Touch can move it without searching the list.
        /// </summary>
        protected sealed class ItemWrapper<I>
        {
            internal I Item { get; set; }
            internal LinkedListNode<LruListElement<ID>> LruListNode { get; set; }

            internal ItemWrapper(I item, LinkedListNode<LruListElement<ID>> linkedListNode)
            {
                this.Item = item;
                this.LruListNode = linkedListNode;
            }
        }

        protected sealed class LruListElement<X>
        {
            internal uint Size { get; set; }
            internal X ID { get; set; }
        }
        #endregion

        /// <summary>
        /// Every change to these two collections happens under a lock on items, and the derived
        /// class locks the same object.
        /// </summary>
        protected readonly IDictionary<ID, ItemWrapper<T>> items = new Dictionary<ID, ItemWrapper<T>>();
        protected readonly LinkedList<LruListElement<ID>> lruList = new LinkedList<LruListElement<ID>>();

        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

        private readonly uint maxPoolSize;
        private readonly CounterNames counterName;

        /// <summary>
        /// Kept as a long so that size changes, which can be negative, sum without overflow.
        /// PoolSize casts it back to uint.
        /// </summary>
        private long poolSize = 0;

        public SimpleLruCache(uint maxPoolSize, CounterNames counterName)
        {
            this.maxPoolSize = maxPoolSize;
            this.counterName = counterName;
        }

        #region public methods
        public uint MaxPoolSize
        {
            get
            {
                return maxPoolSize;
            }
        }

        public T Get(ID id)
        {
            lock (items)
            {
                ItemWrapper<T> item = Touch(id);
                if (item != null)
                {
                    return item.Item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when id was not already present. An existing entry is moved to the
        /// tail and updated in place.
        /// </summary>
        public bool Add(ID id, T item, uint size)
        {
            bool res = false;
            lock (items)
            {
                ItemWrapper<T> linkedInfo = Touch(id);
                if (linkedInfo != null)
                {
                    // Only the size difference is applied: an old size of 10 and a new size of 4
                    // give temp = -6, which lowers both the total and the counter by 6.
                    long temp = (long)size - linkedInfo.LruListNode.Value.Size;
                    poolSize += temp;
                    statMgr.Add(counterName, temp);
                    linkedInfo.LruListNode.Value.Size = size;
                    linkedInfo.Item = item;
                }
                else
                {
                    items.Add(id, new ItemWrapper<T>(item, lruList.AddLast(new LruListElement<ID>() { ID = id, Size = size })));
                    poolSize += size;
                    statMgr.Add(counterName, size);
                    res = true;
                }
                // Eviction runs after either branch. An entry larger than maxPoolSize sits at the
                // tail, so it is evicted last, right after it is added.
                EvictIfNeeded();
            }
            return res;
        }

        public void Remove(ID id)
        {
            lock (items)
            {
                ItemWrapper<T> item = Touch(id);
                if (item == null)
                {
                    return;
                }
                // Touch has just moved the entry to the tail, so Last is this id's entry and only
                // that item is dropped.
                LruListElement<ID> node = lruList.Last.Value;
                poolSize -= node.Size;
                statMgr.Subtract(counterName, node.Size);
                items.Remove(node.ID);
                lruList.RemoveLast();
            }
        }

        public uint PoolSize
        {
            get
            {
                return (uint)poolSize;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Removes entries from the head, the least recently used end, until the total fits. With
        /// maxPoolSize 100, adding a 50-size entry after a 60-size one evicts the 60, leaving 50.
        /// </summary>
        private void EvictIfNeeded()
        {
            while (poolSize > maxPoolSize)
            {
                LruListElement<ID> node = lruList.First.Value;
                poolSize -= node.Size;
                statMgr.Subtract(counterName, node.Size);
                items.Remove(node.ID);
                lruList.RemoveFirst();
            }
        }

        /// <summary>
        /// Returns null when id is absent. The lock is reentrant, so callers that already hold it
        /// can call this.
        /// </summary>
        private ItemWrapper<T> Touch(ID id)
        {
            ItemWrapper<T> linkedInfo;
            uint itemSize;

            lock (items)
            {
                if (items.TryGetValue(id, out linkedInfo))
                {
                    itemSize = linkedInfo.LruListNode.Value.Size;
                    // Removing the node and appending a new element with the same id and size
                    // moves the entry to the most recent end. The wrapper is pointed at the new
                    // node.
                    lruList.Remove(linkedInfo.LruListNode);
                    linkedInfo.LruListNode = lruList.AddLast(
                            new LruListElement<ID>() { ID = id, Size = itemSize });
                    return linkedInfo;
                }
            }

            return null;
        }
        #endregion
    }
}
