using System;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// Stack with indexing operators.
    /// </summary>
    public class IndexibleStack<T>
    {
        /// <summary>
        /// The size by which the _stackArray is going to grow
        /// when the _stackArray is full.
        /// </summary>
        private const int GrowthSize = 10;

        /// <summary>
        /// Size of the stack.
        /// </summary>
        private int size = 0;

        /// <summary>
        /// The array holding the items of the stack.
        /// </summary>
        private T[] array = new T[10];

        /// <summary>
        /// Pops an item from the top of the stack.
        /// </summary>
        /// <returns>Item that was popped from the top of the stack.</returns>
        public T Pop()
        {
            // An empty stack yields default(T), so callers cannot tell it from a pushed default
            // value; check Count first when that matters.
            if (size == 0)
            {
                return default(T);
            }
            // Pre-decrement picks the top slot and leaves size as the new count.
            T item = array[--size];

            // Needed otherwise the popped objects will never get dereferenced.
            array[size] = default(T);

            return item;
        }

        /// <summary>
        /// Push pushes an item to the top of the stack.
        /// </summary>
        /// <param name="item">Item to be pushed.</param>
        public void Push(T item)
        {
            // If the size of the stack reached the maximum, grow the stack.
            if (size == array.Length)
            {
                // Growth is linear rather than doubling: the 11th push grows capacity from 10 to
                // 20, the 21st from 20 to 30.
                T[] newarray = new T[array.Length + GrowthSize];
                System.Array.Copy(array, 0, newarray, 0, size);
                array = newarray;
            }

            // Push the item on the top of the stack.
            array[size++] = item;
        }

        /// <summary>
        /// Clears the Stack
        /// </summary>
        public void Clear()
        {
            // Needed if item is a class to dereference the stored objects.
            Array.Clear(array, 0, size);
            // Capacity is kept; the array never shrinks.
            size = 0;
        }

        /// <summary>
        /// Gets the size of the stack.
        /// </summary>
        public int Count
        {
            get
            {
                return size;
            }
        }

        /// <summary>
        /// Gets the value at the specified index.
        /// </summary>
        public T this[int i]
        {
            get
            {
                // Index 0 is the first pushed (bottom) item and Count - 1 is the top.
                return array[i];
            }
        }
    }
}
