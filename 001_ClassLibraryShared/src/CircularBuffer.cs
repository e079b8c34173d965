using System;

namespace ClassLibraryShared
{
    /// <summary>Fast and efficient wave form storing and retrieval class.  Multiple-thread safe.
    ///Maintains an internal count of elements retrieved as well as total elements and can optionally automatically
    ///discard old data if filling faster than it can be plotted.
    /// </summary>

    public class CircularBuffer<T>
    {
        protected int maxCapacity;          // Maximum elements the circular buffer can hold
        protected int numElements;          // Number of elements currently present
        protected int numUnplottedElements;    // Number of unplotted elements in the circular buffer

        protected T[] dataArray;            // Array of T items forming the buffer

        protected int oldestPtr;            // Pointer to oldest element in array
        protected int oldestUnplottedPtr;   // Pointer to oldest unplotted element in array
        protected int nextItemPtr;          // Pointer to next empty element

        /// <summary>
        /// When set, Add on a full buffer overwrites the oldest element instead of throwing.
        /// </summary>
        public bool AutomaticallyDiscardOldestElements;   // True will allow buffer to wrap around automatically
        public bool NoExceptions;   // True will return default values instead of crashing


        public CircularBuffer(int _size)    // constructor
        {
            maxCapacity = _size;
            dataArray = new T[maxCapacity];
        }


        /// <summary> Adds the given data item to the buffer. </summary>
        /// <param name="newData"> The data to be added to the buffer. </param>
        public void Add(T newData)
        {
            // Locks the instance itself, so outside code locking the same object also blocks these
            // calls.
            lock (this)     // all multiple thread accesses are blocked
            {
                if (numElements == maxCapacity)
                {

                    if (AutomaticallyDiscardOldestElements)
                    {
                        // if the buffer item we're overwriting still needs to be plotted, advance the plotted pointer so we don't skip over waveforms
                        if (oldestPtr == oldestUnplottedPtr && numUnplottedElements > 0)
                        {
                            oldestUnplottedPtr++;
                            if (oldestUnplottedPtr == maxCapacity)
                                oldestUnplottedPtr = 0;
                            numUnplottedElements--;
                        }
                        oldestPtr++;
                        if (oldestPtr >= maxCapacity)
                            oldestPtr = 0;
                        dataArray[nextItemPtr] = newData;
                        nextItemPtr++;
                        if (nextItemPtr >= maxCapacity)
                            nextItemPtr = 0;
                        // numElements stays at maxCapacity on overwrite; only the unplotted count
                        // grows.
                        numUnplottedElements++;
                    }
                    else
                        throw new Exception("Can't add data to full circular buffer");
                }
                else
                {
                    dataArray[nextItemPtr] = newData;
                    nextItemPtr++;
                    if (nextItemPtr >= maxCapacity)
                        nextItemPtr = 0;
                    numElements++;
                    numUnplottedElements++;
                }
            }
        }

        /// <summary> Clears the buffer </summary>
        public void Clear()
        {
            lock (this)   // all multiple thread accesses are blocked
            {
                // All pointers, including oldestUnplottedPtr, return to the start of the array.
                oldestPtr = oldestUnplottedPtr = nextItemPtr = numElements = numUnplottedElements = 0;
            }
        }


        /// <summary> Remove oldest data from buffer and return it. </summary>
        /// <returns> The data item removed from the buffer. </returns>
        public T Remove()
        {
            lock (this)
            {
                if (numElements == 0)
                    throw new Exception("Can't remove data from an empty circular buffer");
                T data = dataArray[oldestPtr];
                // Removing the oldest unplotted element drops it from the unplotted set too,
                // keeping the unplotted range inside the stored range.
                if (oldestPtr == oldestUnplottedPtr && numUnplottedElements > 0)
                {
                    oldestUnplottedPtr++;
                    if (oldestUnplottedPtr >= maxCapacity)
                        oldestUnplottedPtr = 0;
                    numUnplottedElements--;
                }
                oldestPtr++;
                if (oldestPtr >= maxCapacity)
                    oldestPtr = 0;
                numElements--;
                return data;
            }
        }


        /// <summary> Remove unplotted data from buffer and return it. Note that numUnplotted is not reduced
        ///   as the data is only removed from view but not from the buffer itself.  It will remain as part of numElements. </summary>
        /// <returns> Data item removed from the buffer.   Or default value if there are no unplotted items </returns>
        public T RemoveForPlot()
        {
            lock (this)
            {
                if (numUnplottedElements == 0)
                {
                    if (NoExceptions)
                        return default(T);
                    else
                        throw new Exception("No unplotted items remain");
                }
                T data = dataArray[oldestUnplottedPtr];
                oldestUnplottedPtr++;
                if (oldestUnplottedPtr >= maxCapacity)
                    oldestUnplottedPtr = 0;
                numUnplottedElements--;
                return data;
            }
        }

        /// <summary>
        /// Same effect as MarkAllItemsUnplotted but without taking the lock.
        /// </summary>
        public void RestoreUnplottedStatus()
        {
            numUnplottedElements = numElements;
            oldestUnplottedPtr = oldestPtr;
        }

        private int removeCount;
        /// <summary>
        /// Discards the oldest element and returns a 1 kHz sine of amplitude 32000 instead of the
        /// stored value; the phase counter persists across calls.
        /// </summary>
        public double RemoveTest(double sampleRate)
        {
            lock (this)
            {
                if (IsEmpty)
                    throw new Exception("Can't remove data from an empty circular buffer");
                oldestPtr++;
                if (oldestPtr >= maxCapacity)
                    oldestPtr = 0;
                numElements--;
                return 32000 * Math.Sin(removeCount++ * 1000 * 2 * 3.14159 / sampleRate);
            }
        }

        /// <summary> Returns whether the buffer is empty. </summary>
        /// <value> True if the buffer is empty, false if not. </value>

        public bool IsEmpty
        {
            get
            {
                bool retVal;
                lock (this)
                    retVal = numElements == 0;
                return retVal;
            }
        }


        /// <summary> Returns whether the buffer is full. </summary>
        /// <value> True if the buffer is full, false if not. </value>

        public bool IsFull
        {
            get
            {
                bool retVal;
                lock (this)
                    retVal = numElements == maxCapacity;
                return retVal;
            }
        }

        /// <summary> Calculates the next array location based on current location </summary>
        protected int nextLocation(int currentLocation)
        {
            lock (this)
            {
                currentLocation++;
                return currentLocation == maxCapacity ? 0 : currentLocation;
            }
        }

        /// <summary> Returns the number of elements in the buffer. </summary>
        /// <value> The number of elements in the buffer. </value>

        public int NumElements
        {
            // Read without the lock; the value may change right after it is returned.
            get { return numElements; }
        }


        /// <summary> Returns the number of elements in the buffer that have never been retrieved by NumRetrieveElements. </summary>
        /// <value> The number of retrieved elements in the buffer. </value>

        public int NumUnplottedElements
        {
            get { return numUnplottedElements; }
        }

        /// <summary> Mark ALL items in buffer as unplotted </summary>
        public void MarkAllItemsUnplotted()
        {
            lock (this)
            {
                oldestUnplottedPtr = oldestPtr;
                numUnplottedElements = numElements;
            }
        }



        /// <summary> Returns the maximum capacity of the circular buffer
        /// <value> The maximum number of elements that the buffer can hold.
        /// </value>

        public int MaxCapacity
        {
            get { return maxCapacity; }
        }

        /// <summary>Returns with the maximum number of elements the buffer can continue to hold
        /// without overwriting any unplotted data.</summary>
        public int RemainingCapacity
        {
            // Counts all stored elements, plotted or not, as occupied.
            get { return maxCapacity - numElements; }
        }

        /// <summary>Returns the array containing the data</summary>
        public T[] DataArray
        {
            get { return dataArray; }
        }

        /// <summary> Returns an item in the data array without removing it
        /// <value> The element at the current location of the data array
        /// </value>
        ///<param name="index"> 0 to NumElements-1</param>
        ///  <value>0 for newest to NumElements-1</value>
        public T PeekFromNewest(int index)
        {
            int loc;
            T data;

            lock (this)
            {
                // Negative indices are not rejected and can read outside the stored range.
                if (index >= numElements)
                    throw new Exception("not enough elements in buffer to satisfy request");

                // Newest item sits just before nextItemPtr; adding maxCapacity keeps the index
                // non-negative, e.g. capacity 8, nextItemPtr 0, index 0 gives slot 7.
                loc = nextItemPtr + maxCapacity - 1 - index;
                if (loc >= maxCapacity)
                    loc -= maxCapacity;
                data = dataArray[loc];
            }
            return data;
        }

        /// <summary>Returns the oldest data</summary>
        public T PeekOldest
        {
            get
            {
                T data;
                lock (this)
                {
                    if (numElements == 0)
                        throw new Exception("no data to peek");
                    data = dataArray[oldestPtr];
                }
                return data;
            }
        }
    }
}
