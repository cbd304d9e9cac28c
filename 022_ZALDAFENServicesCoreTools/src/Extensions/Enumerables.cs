/*
 * Adds extension methods that deconstruct a sequence of exactly two to five items into variables,
 * and that flatten a tree of items into one lazy sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALDAFEN.Services.Core.Tools.Extensions
{
    public static class Enumerables
    {
        /// <summary>
        /// Throws IndexOutOfRangeException unless the array holds exactly size items, so both too
        /// few and too many items fail.
        /// </summary>
        private static void EnsureLength<T>(int size, T[] arr)
        {
            if (arr.Length != size)
                throw new IndexOutOfRangeException($"Arraylength = {arr.Length} but {size} expected.");
        }

        /// <summary>
        /// Enables var (a, b) = sequence; the whole sequence is copied to an array first, so it is
        /// enumerated once.
        /// </summary>
        public static void Deconstruct<T>(this IEnumerable<T> array, out T first, out T second)
        {
            var arr = array.ToArray();
            EnsureLength(2, arr);
            first = arr[0];
            second = arr[1];
        }
        public static void Deconstruct<T>(this IEnumerable<T> array, out T first, out T second, out T third)
        {
            var arr = array.ToArray();
            EnsureLength(3, arr);
            first = arr[0];
            second = arr[1];
            third = arr[2];
        }
        public static void Deconstruct<T>(this IEnumerable<T> array, out T first, out T second, out T third, out T forth)
        {
            var arr = array.ToArray();
            EnsureLength(4, arr);
            first = arr[0];
            second = arr[1];
            third = arr[2];
            forth = arr[3];
        }
        public static void Deconstruct<T>(this IEnumerable<T> array, out T first, out T second, out T third, out T forth, out T fifth)
        {
            var arr = array.ToArray();
            EnsureLength(5, arr);
            first = arr[0];
            second = arr[1];
            third = arr[2];
            forth = arr[3];
            fifth = arr[4];
        }

        /// <summary>
        /// Walks depth-first with an explicit stack, yielding each item before its sub-items, only
        /// as the result is enumerated. Items leave the stack in reverse order: roots A, B, with A
        /// holding A1, A2, yield B, A, A2, A1. Nothing records visited items, so sub-item links
        /// must not form a cycle.
        /// </summary>
        public static IEnumerable<T> FlattenRecursively<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> getSubItemsFunc)
        {
            var itemsLeft = new Stack<T>(items);

            while (itemsLeft.Any())
            {
                var currentItem = itemsLeft.Pop();

                yield return currentItem;

                foreach (var subItem in getSubItemsFunc(currentItem))
                    itemsLeft.Push(subItem);
            }
        }
    }
}
