using System;

namespace App
{
	/// <summary>
	/// Fixed-capacity queue shared by the acquisition thread (Enqueue) and the displays (Dequeue,
	/// GetAt). With ContinuousWrite a full buffer drops its oldest item; otherwise new items are
	/// dropped.
	/// </summary>
	internal class RingBuffer<T>
	{
		private readonly T[] items;
		private int oldest;
		private int count;

		/// <summary>Overwrite the oldest item when full.</summary>
		public bool ContinuousWrite;
		/// <summary>Items per second, for buffers of samples.</summary>
		public double SampleRate;
		/// <summary>Items enqueued since creation, whether or not they were dropped since.</summary>
		public long NumSamplesEverAdded;

		public RingBuffer(int capacity)
		{
			items = new T[capacity];
		}

		public int Count { get { lock (items) { return count; } } }
		public bool IsEmpty { get { return Count == 0; } }

		public void Enqueue(T item)
		{
			lock (items)
			{
				NumSamplesEverAdded++;
				if (count == items.Length)
				{
					if (!ContinuousWrite)
						return;
					oldest = (oldest + 1) % items.Length;
					count--;
				}
				items[(oldest + count) % items.Length] = item;
				count++;
			}
		}

		/// <summary>Add <paramref name="n"/> empty items.</summary>
		public void PushEmpty(int n)
		{
			for (int i = 0; i < n; i++)
				Enqueue(default(T));
		}

		/// <summary>Remove and return the oldest item (default when empty).</summary>
		public T Dequeue()
		{
			lock (items)
			{
				if (count == 0)
					return default(T);
				T item = items[oldest];
				items[oldest] = default(T);
				oldest = (oldest + 1) % items.Length;
				count--;
				return item;
			}
		}

		/// <summary>The raster's name for Dequeue: the oldest stimulus window's bucket.</summary>
		public T PopOneResponse()
		{
			return Dequeue();
		}

		/// <summary>The item <paramref name="index"/> places back from the newest (0 = newest).</summary>
		public T GetAt(int index)
		{
			lock (items)
			{
				if (index < 0 || index >= count)
					throw new ArgumentOutOfRangeException("index");
				return items[(oldest + count - 1 - index) % items.Length];
			}
		}

		public void Clear()
		{
			lock (items)
			{
				Array.Clear(items, 0, items.Length);
				oldest = 0;
				count = 0;
			}
		}
	}
}
