/*
 * Keeps items in a list sorted ascending by a key that the selector takes from each item, and
 * allows several items with equal keys. Add and every lookup rely on one recursive binary search,
 * FindIndex, which returns either the index of some item with the key or the slot where that key
 * would go to keep the order. Contains and the lowest and highest lookups start from that index
 * and scan linearly across the run of equal keys. The order holds because items enter only through
 * Add, AddRange or the sorting constructor, and Remove only deletes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Schedules.Helpers;

namespace Schedules.Models
{
    /// <summary>
    /// A list that can order elements that can contain dupliciate (key) elements
    /// </summary>
    public class DupSortedList<T, TComp> : ICollection<T> where TComp : IComparable
    {
        /// <summary>
        /// Binary search compares keys with CompareTo, while the scans over duplicates use Equals,
        /// so both must agree for a key type.
        /// </summary>
        private Func<T, TComp> ComparedElementSelector { get; }
        private List<T> List { get; } = new List<T>();

        public T First => List.First();
        /// <summary>
        /// For an even count this is the upper middle: 4 items give index 2, and so do 5. Like
        /// First and Last, it throws on an empty list.
        /// </summary>
        public T Middle => List[List.Count / 2];
        public T Last => List.Last();

        public T this[int index] => List[index];

        public int Count => List.Count;
        public bool IsReadOnly => false;

        public DupSortedList(Func<T, TComp> comparedElementSelector)
        {
            ComparedElementSelector = comparedElementSelector;
        }

        public DupSortedList(Func<T, TComp> comparedElementSelector, IEnumerable<T> collection)
        {
            ComparedElementSelector = comparedElementSelector;
            // OrderBy is a stable sort, so items with equal keys keep their input order.
            List = collection.OrderBy(comparedElementSelector).ToList();
        }

        public void Add(T item)
        {
            // If the key already exists, FindIndex returns one matching index and the new item
            // goes in front of that item, somewhere inside the run of equal keys.
            List.Insert(Count == 0 ? 0 : FindIndex(ComparedElementSelector(item), out _), item);
        }

        public void AddRange(IEnumerable<T> items) => items.ForEach(i => Add(i));

        public void Clear()
        {
            List.Clear();
        }

        public bool Contains(T item)
        {
            var compValue = ComparedElementSelector(item);
            var elementIndex = FindIndex(compValue, out var found);
            if (!found)
            {
                return false;
            }

            var i = elementIndex;
            // FindIndex can land anywhere in the run of equal keys. The scan therefore goes upward
            // from the hit, including it, and then downward below it.
            while (i < Count && compValue.Equals(ComparedElementSelector(List[i])))
            {
                if (List[i++].Equals(item))
                {
                    return true;
                }
            }

            i = elementIndex;
            while (--i >= 0 && compValue.Equals(ComparedElementSelector(List[i])))
            {
                if (List[i].Equals(item))
                {
                    return true;
                }
            }

            return false;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            List.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return List.GetEnumerator();
        }

        public bool Remove(T item)
        {
            return List.Remove(item);
        }

        public int FindIndex(TComp element) => FindIndex(element, out _);
        public int FindIndex(TComp element, out bool found) => FindIndex(element, 0, Count - 1, out found);
        /// <summary>
        /// Searches the inclusive range from..to and, on a miss, returns from as the insertion
        /// point. For keys 1,3,5 and element 4: middle 1 (key 3) goes right, middle 2 (key 5) goes
        /// left, the range 2..1 is empty, and the result is 2.
        /// </summary>
        public int FindIndex(TComp element, int from, int to, out bool found)
        {
            var middle = from + (to - from) / 2;
            if (from > to)
            {
                found = false;
                return from;
            }

            var cmp = element.CompareTo(ComparedElementSelector(List[middle]));
            if (cmp == 0)
            {
                found = true;
                return middle;
            }

            if (cmp < 0)
            {
                return FindIndex(element, from, middle - 1, out found);
            }

            return FindIndex(element, middle + 1, to, out found);
        }
        public int FindLowestIndex(TComp element) => FindLowestIndex(element, out _);
        public int FindLowestIndex(TComp element, out bool found)
        {
            var index = FindIndex(element, 0, Count - 1, out found);
            if (!found)
            {
                return index;
            }

            while (--index >= 0 && element.Equals(ComparedElementSelector(List[index]))) ;

            return index + 1;
        }
        public int FindHighestIndex(TComp element) => FindHighestIndex(element, out _);
        public int FindHighestIndex(TComp element, out bool found)
        {
            var index = FindIndex(element, 0, Count - 1, out found);
            if (!found)
            {
                return index;
            }

            while (++index < Count && element.Equals(ComparedElementSelector(List[index]))) ;

            return index - 1;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }
}
