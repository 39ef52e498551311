using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace XDrawGizmos {
	/// <summary>
	/// Contiguous buffer. A bit like <see cref="System.Collections.Generic.List{T}"/> but all data is
	/// stored contiguously in memory making it easy to pass to compute shaders in Unity.
	/// Uses <see cref="Size"/> as a number of elements to differentiate from the capacity (number of elements allocated in memory).
	/// </summary>
	/// <typeparam name="T">Must be a blittable type</typeparam>
	[System.Diagnostics.DebuggerDisplay("Size={Size}, Capacity={items.Length}")]
	internal unsafe class UnsafeBuffer<T> where T : unmanaged {
		// Empty buffer
		public T[] items = Array.Empty<T>();
		// Pointer to the first item in the buffer
		public T* first = null;
		// Next item to be used in append
		public T* firstFree = null;

		/// <summary>Number of elements in the buffer</summary>
		public int Size {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (int)(firstFree - first);
			set {
				// The value is not checked against capacity, so callers must have ensured the
				// space with EnsureExtraSpace.
				firstFree = first + value;
			}
		}

		/// <summary>
		/// Add an item to the buffer.
		/// This method accepts any element of type <typeparamref name="T"/> via ref to avoid copying structs.
		/// After the call to this method the firstFree pointer will have been incremented by sizeof(T).
		/// If there isn't enough space the buffer will allocate more space.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Append (in T value) {
			EnsureExtraSpace(1);
			*firstFree++ = value;
		}

		/// <summary>Remove all items from the buffer. This does not allocate any new space or release any memory</summary>
		public void Clear () {
			firstFree = first;
		}

		/// <summary>Returns this buffer as a <see cref="Unity.Collections.NativeArray{T}"/>.</summary>
		public NativeArray<T> AsNativeArray () {
			// Allocator.Invalid means the NativeArray does not own the memory. It becomes invalid
			// as soon as the buffer reallocates.
			return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(first, Size, Allocator.Invalid);
		}

		/// <summary>Returns a part of this buffer as a <see cref="Unity.Collections.NativeArray{T}"/></summary>
		/// <param name="start">First element to include.</param>
		/// <param name="length">Number of elements to include.</param>
		public NativeArray<T> AsNativeArray (int start, int length) {
			return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(first + start, length, Allocator.Invalid);
		}

		/// <summary>
		/// Resizes the buffer to the specified size.
		/// If the current buffer is too small to accomodate that number of elements then the buffer will be expanded.
		/// If the new size is shorter than the current size then <see cref="Size"/> will be decreased, but no memory will
		/// be freed. To shrink the memory usage you must create a new buffer and copy the elements to it.
		/// </summary>
		public void Resize (int size) {
			if (size > items.Length) {
				EnsureCapacity(size);
			}
			firstFree = this.first + size;
		}

		/// <summary>
		/// If the buffer doesn't have space to accomodate <paramref name="extraSpace"/> elements
		/// then the buffer will be enlarged. This method is used internally by append.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnsureExtraSpace (int extraSpace) {
			int size = Size + extraSpace;
			if (items.Length < size) EnsureCapacity(size);
		}

		/// <summary>
		/// If the buffer is smaller than <paramref name="capacity"/>, this will resize the buffer to be atleast that large.
		/// To avoid too many allocations, the size of the new buffer will be at least twice as large as the old one.
		/// </summary>
		internal void EnsureCapacity (int capacity) {
			if (items.Length >= capacity) return;

			// An empty buffer starts at 4 elements and otherwise doubles. For example, a length of
			// 4 growing to hold 5 elements gives 8.
			int newSize = items.Length == 0 ? 4 : items.Length * 2;
			// The cast to uint makes negative sizes (caused by overflow when doubling) too large,
			// so this check handles both negative sizes and too large sizes
			// by using the maximum supported size for an array.
			if ((uint)newSize > int.MaxValue) newSize = int.MaxValue;
			if (newSize < capacity) newSize = capacity;
			Allocate(newSize);
		}

		private void Allocate (int length) {
			int size = Size;
			var newItems = new T[length];
			if (items != null) Array.Copy(items, newItems, size);
			items = newItems;
			// The pointer to element 0 is only meaningful because newItems has a length of at
			// least 1 here. The array is not pinned, so the pointer relies on it not moving.
			first = (T*)UnsafeUtility.AddressOf(ref newItems[0]);
			// Recomputing firstFree from the saved count keeps Size the same across the move to
			// the new array.
			firstFree = this.first + size;
		}
	}
}
