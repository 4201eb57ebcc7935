/*
 * Static helpers that keep a growable array of class references together with an item count the
 * caller owns and passes by ref. The array may hold spare slots past the count. AddToList grows
 * the array through EnsureAddCapacity and then appends, and RemoveFromList compacts the array in
 * place.
 */
using System;

namespace SelroBex
{
    public static class ArrayListHelper<T> where T : class
    {
        public static void NullRefArray(T[] array)
        {
            if (array != null)
            {
                // Clears the references so the removed items are no longer reachable from the
                // array; a null array is ignored.
                Array.Clear(array, 0, array.Length);
            }
        }

        // after the call array[count] exists
        public static void EnsureAddCapacity(ref T[] array, int count)
        {
            if (array == null)
            {
                // A null array starts with at least 4 slots, or count + 1 slots if that is more.
                array = new T[Math.Max(count + 1, 4)];
            }
            else if (array.Length <= count)
            {
                // Doubling keeps appends cheap on average; for example, length 4 with count 4
                // grows to length 8.
                Array.Resize(ref array, Math.Max(count + 1, array.Length * 2));
            }
        }

        public static void AddToList(ref int numItems, ref T[] array, T item)
        {
            EnsureAddCapacity(ref array, numItems);
            array[numItems++] = item;
        }

        // removes the items the predicate is true for, keeps the order of the rest
        public static void RemoveFromList(ref int numItems, T[] array, Predicate<T> remove)
        {
            int kept = 0;
            for (int index = 0; index < numItems; index++)
            {
                if (!remove(array[index]))
                {
                    array[kept++] = array[index];
                }
            }
            for (int index = kept; index < numItems; index++)
            {
                // Nulls the tail slots left behind by the compaction so the removed items are not
                // kept reachable.
                array[index] = null;
            }
            numItems = kept;
        }
    }
}
