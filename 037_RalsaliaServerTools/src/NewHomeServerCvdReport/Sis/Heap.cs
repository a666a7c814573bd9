using System;
using System.Collections.Generic;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis
{
    /// <summary>
    /// A heap with dynamic capacity (resizable if exceeds capacity)
    /// </summary>
    public class Heap<T>
    {
        /// <summary>
        /// The number of items in the heap
        /// </summary>
        private int count;
        /// <summary>
        /// The capacity of the heap
        /// </summary>
        private int capacity;
        /// <summary>
        /// The array that represents the heap
        /// </summary>
        private T[] heap;
        /// <summary>
        /// The comparer, implemented with a delegate.
        /// </summary>
        protected readonly Comparison<T> comparer;
        
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="capacity">The initial capacity of the heap</param>
        /// <param name="comparer">The comparison function</param>
        public Heap(int capacity, Comparison<T> comparer)
        {
            // A capacity of zero is allowed because GrowHeap turns 0 into 1.
            this.capacity = capacity;
            this.heap = new T[capacity];
            this.comparer = comparer;
        }

        /// <summary>
        /// Get the first element in the heap
        /// </summary>
        /// <returns></returns>
        public virtual T Peek()
        {
            if (this.count == 0)
            {
                throw new InvalidOperationException();
            }

            return this.heap[0];
        }

        /// <summary>
        /// Get the number of entries in the heap
        /// </summary>
        public virtual int Count
        {
            get
            {
                return this.count;
            }
        }

        /// <summary>
        /// Get the capacity of the heap
        /// </summary>
        public virtual int Capacity
        {
            get
            {
                return this.capacity;
            }
        }

        /// <summary>
        /// returns the items in the heap in a sorted order (least=>biggest)
        /// Note - use this method only when needed - it resets the heap. 
        /// </summary>
        /// <returns>items in sorted order</returns>
        public IEnumerable<T> SortedValues()
        {
            // Draining empties the heap before the first item is yielded, and because of deferred
            // execution that happens only once enumeration starts.
            Queue<T> queue = new Queue<T>(this.heap.Length * 2);

            while (this.Count > 0)
            {
                queue.Enqueue(this.Dequeue());
            }

            foreach (var item in queue)
            {
                yield return item;
            }
        }

        /// <summary>
        /// returns the items in the heap in a reverse sorted order (biggest=>smallest)
        /// Note - use this method only when needed - it resets the heap. 
        /// </summary>
        /// <returns>items in sorted order</returns>
        public IEnumerable<T> ReverseSortedValues()
        {
            Stack<T> stack = new Stack<T>(this.heap.Length * 2);

            while (this.Count > 0)
            {
                stack.Push(this.Dequeue());
            }

            foreach (var item in stack)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Remove the first element from the heap
        /// </summary>
        /// <returns>The topmost element</returns>
        /// <exception cref="InvalidOperationException"></exception>
        public virtual T Dequeue()
        {
            if (this.count == 0)
            {
                throw new InvalidOperationException();
            }

            T result = this.heap[0];
            this.count--;
            // The last element is re-placed from the root: the hole sinks to a leaf, then the
            // element bubbles up from there. After count-- the slot at count still holds a stale
            // reference.
            TrickleDown(0, this.heap[this.count]);
            return result;
        }

        /// <summary>
        /// Add a new element to the heap
        /// </summary>
        /// <param name="item">The item to add</param>
        public virtual void Enqueue(T item)
        {
            if (this.count == this.capacity)
            {
                GrowHeap();
            }

            this.count++;
            BubbleUp(this.count - 1, item);
        }

        /// <summary>
        /// Bubble up from the given index
        /// </summary>
        /// <param name="index">The index from which to start</param>
        /// <param name="he">The object in the heap to bubble up</param>
        private void BubbleUp(int index, T he)
        {
            int parent = GetParent(index);
            // A min-heap with respect to the comparer; the root is the element that compares
            // smallest.
            while ((index > 0) && (this.comparer(he, this.heap[parent]) < 0))
            {
                this.heap[index] = this.heap[parent];
                index = parent;
                parent = GetParent(index);
            }

            this.heap[index] = he;
        }

        /// <summary>
        /// Get the left child of the item at the given index
        /// </summary>
        /// <param name="index">The index of the item in the heap</param>
        /// <returns>The child of the item at the given index</returns>
        private static int GetLeftChild(int index)
        {
            return (2 * index) + 1;
        }

        /// <summary>
        /// Get the parent of the item at the given index
        /// </summary>
        /// <param name="index">The index of the item in the heap</param>
        /// <returns>The parent of the item at the given index</returns>
        private static int GetParent(int index)
        {
            return (index - 1) / 2;
        }

        /// <summary>
        /// Create a new array and copy the heap content
        /// </summary>
        private void GrowHeap()
        {
            // Grows as 2n+1, for example 0→1→3→7→15, so capacity never stays at zero.
            this.capacity = (this.capacity * 2) + 1;
            var newHeap = new T[this.capacity];
            Array.Copy(this.heap, 0, newHeap, 0, this.count);
            this.heap = newHeap;
        }

        /// <summary>
        /// Given an item that already exists in the heap, try to move it to the correct location
        /// </summary>
        /// <param name="index">The index of the item</param>
        /// <param name="he">The item</param>
        private void TrickleDown(int index, T he)
        {
            int j = GetLeftChild(index);
            while (j < this.count)
            {
                // Chooses the smaller child so that the hole follows the ordering.
                if ((j + 1 < this.count) && (this.comparer(this.heap[j + 1], this.heap[j]) < 0))
                {
                    j++;
                }

                this.heap[index] = this.heap[j];
                index = j;
                j = GetLeftChild(index);
            }

            BubbleUp(index, he);
        }
    }

    /// <summary>
    /// Implements a maximum priority heap
    /// </summary>
    /// <typeparam name="T">The type of items to store</typeparam>
    public class LimitedSizeMaxHeap<T> : Heap<T>
    {
        /// <summary>
        /// The maximum size of items in the heap
        /// </summary>
        private readonly int limitSize;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="size">The maximum size of items</param>
        /// <param name="comparer">The comparison function for two items</param>
        public LimitedSizeMaxHeap(int size, Comparison<T> comparer)
            : base(size + 1, comparer)
        {
            // Once too many - remove gives us the right size
            this.limitSize = size;
        }

        /// <summary>
        /// Add a new item to the heap
        /// </summary>
        /// <param name="item">The item to add</param>
        public override void Enqueue(T item)
        {
            // Removing the root after overflow discards the smallest element under the comparer,
            // so the heap keeps the size largest. That matches "max" only with a natural comparer.
            base.Enqueue(item);
            if (this.Count > this.limitSize)
            {
                this.Dequeue();
            }
        }
    }
}
