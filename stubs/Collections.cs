// Stand-in for the engine's Unity.Collections package, written for this project from its callers;
// it is not the real library. Containers live in unmanaged memory and copies share storage.
using System;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WriteOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute
    {
    }

    public unsafe struct NativeArray<T> : IDisposable where T : unmanaged
    {
        internal void* buffer;
        internal int length;
        internal Allocator allocator;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            CollectionsMemory.CheckAllocator(allocator);
            // Whatever the allocator, memory comes from AllocHGlobal and lasts until Dispose,
            // unlike Unity, where Temp allocations are reclaimed at the end of the frame.
            buffer = CollectionsMemory.Alloc((long)length * sizeof(T));
            this.length = length;
            this.allocator = allocator;
            if (options == NativeArrayOptions.ClearMemory) CollectionsMemory.Clear(buffer, (long)length * sizeof(T));
        }

        public int Length => length;

        public bool IsCreated => buffer != null;

        public T this[int index]
        {
            get => CollectionsMemory.At<T>(buffer, length, index);
            set => CollectionsMemory.At<T>(buffer, length, index) = value;
        }

        public NativeSlice<T> Slice(int start, int length)
        {
            if (start < 0 || length < 0 || (long)start + length > this.length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), $"Slice [{start}, {start}+{length}) is outside the array of length {this.length}");
            }
            return new NativeSlice<T>((T*)buffer + start, length);
        }

        public void Dispose()
        {
            // Arrays made over existing data (Allocator.Invalid or None) do not own their memory.
            if (buffer != null && allocator > Allocator.None) CollectionsMemory.Free(buffer);
            buffer = null;
            length = 0;
        }
    }

    public unsafe struct NativeSlice<T> where T : unmanaged
    {
        internal void* buffer;
        internal int length;

        internal NativeSlice(void* buffer, int length)
        {
            this.buffer = buffer;
            this.length = length;
        }

        public static implicit operator NativeSlice<T>(NativeArray<T> array)
        {
            return new NativeSlice<T>(array.buffer, array.length);
        }

        public int Length => length;

        public T this[int index]
        {
            get => CollectionsMemory.At<T>(buffer, length, index);
            set => CollectionsMemory.At<T>(buffer, length, index) = value;
        }
    }

    // Shared state of a NativeList; every copy of the list points at the same one.
    internal unsafe struct NativeListData
    {
        public void* data;
        public int length;
        public int capacity;
        public Allocator allocator;
    }

    public unsafe struct NativeList<T> : IDisposable where T : unmanaged
    {
        private const int InitialCapacity = 8;

        internal NativeListData* list;

        public NativeList(Allocator allocator)
        {
            CollectionsMemory.CheckAllocator(allocator);
            // The allocator is only stored: header and data come from AllocHGlobal and Dispose
            // frees them for any allocator, whereas Unity allocates and frees through the given
            // allocator.
            list = (NativeListData*)CollectionsMemory.Alloc(sizeof(NativeListData));
            list->data = CollectionsMemory.Alloc((long)InitialCapacity * sizeof(T));
            list->length = 0;
            list->capacity = InitialCapacity;
            list->allocator = allocator;
        }

        public int Length => list->length;

        public T this[int index]
        {
            get => CollectionsMemory.At<T>(list->data, list->length, index);
            set => CollectionsMemory.At<T>(list->data, list->length, index) = value;
        }

        public void Add(T value)
        {
            if (list->length == list->capacity)
            {
                var newCapacity = list->capacity * 2;
                var newData = CollectionsMemory.Alloc((long)newCapacity * sizeof(T));
                UnsafeUtility.MemCpy(newData, list->data, (long)list->length * sizeof(T));
                CollectionsMemory.Free(list->data);
                list->data = newData;
                list->capacity = newCapacity;
            }
            ((T*)list->data)[list->length++] = value;
        }

        public void Clear()
        {
            list->length = 0;
        }

        public void RemoveAtSwapBack(int index)
        {
            var last = list->length - 1;
            CollectionsMemory.At<T>(list->data, list->length, index) = ((T*)list->data)[last];
            list->length = last;
        }

        public void Dispose()
        {
            if (list == null) return;
            CollectionsMemory.Free(list->data);
            CollectionsMemory.Free(list);
            list = null;
        }
    }

    public static class NativeListExtensions
    {
        public static bool Contains<T>(this NativeList<T> list, T value) where T : unmanaged, IEquatable<T>
        {
            for (var i = 0; i < list.Length; i++)
            {
                if (list[i].Equals(value)) return true;
            }
            return false;
        }
    }

    public struct NativeMultiHashMapIterator<TKey> where TKey : unmanaged
    {
        internal TKey key;
        internal int entryIndex;
    }

    // Shared state of a NativeMultiHashMap: entries in insertion slots, chained per bucket.
    internal unsafe struct MultiHashMapData
    {
        public void* keys;
        public void* values;
        public int* next;
        public int* buckets;
        public int capacity;
        public int count;
        public int bucketMask;
        public Allocator allocator;
    }

    public unsafe struct NativeMultiHashMap<TKey, TValue> : IDisposable
        where TKey : unmanaged, IEquatable<TKey>
        where TValue : unmanaged
    {
        internal MultiHashMapData* map;

        public NativeMultiHashMap(int capacity, Allocator allocator)
        {
            if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be >= 0");
            CollectionsMemory.CheckAllocator(allocator);
            map = (MultiHashMapData*)CollectionsMemory.Alloc(sizeof(MultiHashMapData));
            map->allocator = allocator;
            map->count = 0;
            map->keys = null;
            map->values = null;
            map->next = null;
            map->buckets = null;
            Resize(map, Math.Max(capacity, 1));
        }

        public void Clear()
        {
            map->count = 0;
            for (var i = 0; i <= map->bucketMask; i++) map->buckets[i] = -1;
        }

        public void Add(TKey key, TValue value)
        {
            if (map->count == map->capacity) Resize(map, map->capacity * 2);
            AddEntry(map, key, value);
        }

        public bool TryGetFirstValue(TKey key, out TValue item, out NativeMultiHashMapIterator<TKey> it)
        {
            it.key = key;
            it.entryIndex = -1;
            return Find(map, map->buckets[key.GetHashCode() & map->bucketMask], ref it, out item);
        }

        public bool TryGetNextValue(out TValue item, ref NativeMultiHashMapIterator<TKey> it)
        {
            if (it.entryIndex < 0)
            {
                item = default;
                return false;
            }
            return Find(map, map->next[it.entryIndex], ref it, out item);
        }

        public Concurrent ToConcurrent()
        {
            Concurrent concurrent;
            concurrent.map = map;
            return concurrent;
        }

        public void Dispose()
        {
            if (map == null) return;
            CollectionsMemory.Free(map->keys);
            CollectionsMemory.Free(map->values);
            CollectionsMemory.Free(map->next);
            CollectionsMemory.Free(map->buckets);
            CollectionsMemory.Free(map);
            map = null;
        }

        public struct Concurrent
        {
            internal MultiHashMapData* map;

            // Like the engine's, this writer cannot grow the map.
            public void Add(TKey key, TValue value)
            {
                // Slots are taken with a plain count++ in AddEntry and bucket heads swapped
                // without atomics, unlike Unity's concurrent writer, which reserves entries
                // atomically so parallel jobs can add at once.
                if (map->count == map->capacity)
                {
                    throw new InvalidOperationException($"NativeMultiHashMap is full (capacity {map->capacity})");
                }
                AddEntry(map, key, value);
            }
        }

        // Walks the chain from entry, stopping at the first slot holding it.key.
        private static bool Find(MultiHashMapData* map, int entry, ref NativeMultiHashMapIterator<TKey> it, out TValue item)
        {
            while (entry >= 0)
            {
                if (((TKey*)map->keys)[entry].Equals(it.key))
                {
                    it.entryIndex = entry;
                    item = ((TValue*)map->values)[entry];
                    return true;
                }
                entry = map->next[entry];
            }
            it.entryIndex = -1;
            item = default;
            return false;
        }

        private static void AddEntry(MultiHashMapData* map, TKey key, TValue value)
        {
            var entry = map->count++;
            var bucket = key.GetHashCode() & map->bucketMask;
            ((TKey*)map->keys)[entry] = key;
            ((TValue*)map->values)[entry] = value;
            map->next[entry] = map->buckets[bucket];
            map->buckets[bucket] = entry;
        }

        // Reallocates the entry slots and rebuilds the bucket chains for the new capacity.
        private static void Resize(MultiHashMapData* map, int capacity)
        {
            var bucketCount = 1;
            while (bucketCount < capacity * 2) bucketCount <<= 1;

            var keys = CollectionsMemory.Alloc((long)capacity * sizeof(TKey));
            var values = CollectionsMemory.Alloc((long)capacity * sizeof(TValue));
            var next = (int*)CollectionsMemory.Alloc((long)capacity * sizeof(int));
            var buckets = (int*)CollectionsMemory.Alloc((long)bucketCount * sizeof(int));
            if (map->keys != null)
            {
                UnsafeUtility.MemCpy(keys, map->keys, (long)map->count * sizeof(TKey));
                UnsafeUtility.MemCpy(values, map->values, (long)map->count * sizeof(TValue));
                CollectionsMemory.Free(map->keys);
                CollectionsMemory.Free(map->values);
                CollectionsMemory.Free(map->next);
                CollectionsMemory.Free(map->buckets);
            }
            map->keys = keys;
            map->values = values;
            map->next = next;
            map->buckets = buckets;
            map->capacity = capacity;
            map->bucketMask = bucketCount - 1;

            for (var i = 0; i < bucketCount; i++) buckets[i] = -1;
            for (var entry = 0; entry < map->count; entry++)
            {
                var bucket = ((TKey*)keys)[entry].GetHashCode() & map->bucketMask;
                next[entry] = buckets[bucket];
                buckets[bucket] = entry;
            }
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableUnsafePtrRestrictionAttribute : Attribute
    {
    }

    public static unsafe class UnsafeUtility
    {
        public static void MemCpy(void* destination, void* source, long size)
        {
            Buffer.MemoryCopy(source, destination, size, size);
        }

        public static void MemCpyReplicate(void* destination, void* source, int size, int count)
        {
            for (var i = 0; i < count; i++)
            {
                Buffer.MemoryCopy(source, (byte*)destination + (long)i * size, size, size);
            }
        }

        // The returned pointer stays valid only because the runtime's collector does not move objects.
        public static void* AddressOf<T>(ref T output) where T : unmanaged
        {
            fixed (T* pointer = &output)
            {
                return pointer;
            }
        }
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : unmanaged
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            NativeArray<T> array;
            array.buffer = dataPointer;
            array.length = length;
            array.allocator = allocator;
            return array;
        }

        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : unmanaged
        {
            return nativeArray.buffer;
        }
    }

    public static unsafe class NativeListUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(this NativeList<T> list) where T : unmanaged
        {
            return list.list->data;
        }
    }

    // Allocation helpers shared by the containers above; not part of the engine's surface.
    internal static unsafe class CollectionsMemory
    {
        public static void* Alloc(long size)
        {
            // A zero-byte request still gets a real block so that IsCreated holds.
            return (void*)Marshal.AllocHGlobal(new IntPtr(Math.Max(size, 1)));
        }

        public static void Free(void* pointer)
        {
            if (pointer != null) Marshal.FreeHGlobal((IntPtr)pointer);
        }

        public static void Clear(void* pointer, long size)
        {
            var bytes = (byte*)pointer;
            for (long i = 0; i < size; i++) bytes[i] = 0;
        }

        public static void CheckAllocator(Allocator allocator)
        {
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
        }

        // The element at index, checked against length as the engine's editor checks do.
        public static ref T At<T>(void* buffer, int length, int index) where T : unmanaged
        {
            if ((uint)index >= (uint)length) throw OutOfRange(index, length);
            return ref ((T*)buffer)[index];
        }

        public static IndexOutOfRangeException OutOfRange(int index, int length)
        {
            return new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
        }
    }
}
