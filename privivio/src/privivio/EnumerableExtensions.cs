/*
 * Provides array and list builders that take a known element count, plus MinBy and MaxBy helpers
 * that pick the element with the smallest or largest float key in a single pass. The count-taking
 * builders allocate once from count instead of growing a buffer.
 */
using System;
using System.Collections.Generic;

namespace privivio
{
    // a lot of this is copied from the .Net implementations, but with a few modifications
    // ToArray and ToList are more optimal if you already know the count of your enumerable
    public static class EnumerableExtensions
    {
        /// <summary>
        /// count must equal the number of elements the source yields. Extra elements make
        /// array[i++] throw an IndexOutOfRangeException, and missing ones leave default values at
        /// the end of the array.
        /// </summary>
        public static TSource[] ToArray<TSource>(this IEnumerable<TSource>? source, int count)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            var array = new TSource[count];
            
            int i = 0;
            foreach (TSource element in source)
            {
                array[i++] = element;
            }
            return array;
        }

        public static List<TSource> ToList<TSource>(this IEnumerable<TSource>? source, int count)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            // Here count is only the initial capacity. Any mismatch just means the list resizes or
            // has spare capacity, and the result is still correct.
            var list = new List<TSource>(count);    
            foreach (TSource element in source)
            {
                list.Add(element);
            }
            return list;
        }
        
        /// <summary>
        /// An empty source returns default: null for reference types and zero-valued for structs,
        /// which cannot be told apart from a real element. The selector is called once per element.
        /// </summary>
        public static TSource? MaxBy<TSource>(this IEnumerable<TSource> source, Func<TSource, float> selector)
        {
            using var enumerator = source.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return default;
            }
            TSource maxElement = enumerator.Current;
            float maxValue = selector(maxElement);
            while (enumerator.MoveNext())
            {
                TSource currentElement = enumerator.Current;
                float currentValue = selector(currentElement);
                // The strict comparison keeps the first of equal maxima: keys 3, 7, 7 return the
                // element at index 1. A NaN key never compares greater, so it is never picked
                // unless it comes first.
                if (currentValue > maxValue)
                {
                    maxElement = currentElement;
                    maxValue = currentValue;
                }
            }
            return maxElement;
        }
        
        public static TSource? MinBy<TSource>(this IEnumerable<TSource> source, Func<TSource, float> selector)
        {
            using var enumerator = source.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return default;
            }
            TSource minElement = enumerator.Current;
            float minValue = selector(minElement);
            while (enumerator.MoveNext())
            {
                TSource currentElement = enumerator.Current;
                float currentValue = selector(currentElement);
                // The strict less-than keeps the first of equal minima, in the same way as in
                // MaxBy.
                if (currentValue < minValue)
                {
                    minElement = currentElement;
                    minValue = currentValue;
                }
            }
            return minElement;
        }
        
    }
}
