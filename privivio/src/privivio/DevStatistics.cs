/*
 * Keeps named integer counters for development use and reads the managed heap size. Every counter
 * read and write takes a lock on the Counters dictionary, so calls from several threads serialize.
 * GetCounters returns a snapshot array, so later increments do not change an array that has
 * already been returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace privivio
{
    public static class DevStatistics
    {
        public static readonly Dictionary<string, int> Counters = new();

        /// <summary>
        /// "__Internal" resolves the function from the running executable's own symbols rather than
        /// from a separate library.
        /// </summary>
        [DllImport("__Internal", EntryPoint = "mono_gc_get_heap_size")]
        private static extern long mono_gc_get_heap_size();

        // a thread safe dump of the counter map
        public static KeyValuePair<string, int>[] GetCounters()
        {
            lock (Counters)
            {
                if (Counters.Count == 0)
                {
                    // Returns the shared empty array, so reading with no counters allocates
                    // nothing.
                    return Array.Empty<KeyValuePair<string, int>>();
                }
                var output = new KeyValuePair<string, int>[Counters.Count];
                var i = 0;
                foreach (var kv in Counters)
                {
                    output[i++] = kv;
                }
                return output;
            }
        }

        /// <summary>
        /// A first call stores the increment itself. Calling IncrementCounter("x") twice with the
        /// default increment leaves "x" at 2, and a negative increment lowers the count.
        /// </summary>
        public static void IncrementCounter(string counterName, int increment = 1)
        {
            lock (Counters)
            {
                if (Counters.TryGetValue(counterName, out var previousValue))
                {
                    Counters[counterName] = previousValue + increment;
                }
                else
                {
                    Counters[counterName] = increment;
                }
            }
        }

        public static long GetHeapSize()
        {
            return mono_gc_get_heap_size();
        }
    }
}
