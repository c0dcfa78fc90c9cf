/*
 * Array-backed unordered collection with constant-time append and removal. Add doubles the array
 * when it is full, logging a warning, and returns the slot index. Removal fills the hole with the
 * last element, so the indices of other items can change.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Client.Collections
{
    public class FastBag<T> 
    {
        public readonly string name;
        public T this[int index] => array[index];

        private T[] array;

        public int Count { get; private set; }

        public FastBag(int capacity, string name)
        {
            array = new T[capacity];
            this.name = name;
        }

        public int Add(T item)
        {
            if (Count == array.Length)
            {
                Debug.LogWarning($"Bag \"{name}\" array is crowded! Change array size {array.Length} -> {array.Length * 2}");
                var newArray = new T[array.Length * 2];
                System.Array.Copy(array, newArray, array.Length);
                array = newArray;
            }

            array[Count] = item;
            return Count++;
        }

        /// <summary>
        /// Returns true only when the last element was moved into index, which tells the caller
        /// that this item's index changed. For example, with Count 3, index 0 moves item 2 into
        /// slot 0 and leaves Count at 2. With one element the index is ignored and the bag empties.
        /// </summary>
        public bool TryReplaceByLastElement(int index)
        {
            if (Count == 1)
            {
                array[0] = default;
                Count = 0;
                return false;
            }

            --Count;
            if (index == Count)
            {
                // Mark item in last position as default
                array[index] = default;
                // No need to replace
                return false;
            }

            array[index] = array[Count];
            // Mark item in last position as default
            array[Count] = default;

            return true;
        }

        public void Clear(bool clearValues = true)
        {
            if (clearValues)
            {
                for (int i = 0; i < Count; i++)
                {
                    array[i] = default;
                }
            }
            Count = 0;
        }
    }
}
