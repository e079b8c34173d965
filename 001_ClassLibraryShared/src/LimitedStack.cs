/*
 * Keeps a last-in, first-out stack with a fixed capacity, dropping the oldest item when full;
 * UndoRedoInfo uses it for undo and redo states.
 */
using System.Collections.Generic;

namespace ClassLibraryShared
{
    /// <summary>
    /// The LimitedStack class must be defined outside UndoRedoInfo since it's Gereric
    /// </summary>

    public class LimitedStack<T>
    {
        private int capacity;
        private LinkedList<T> undoStack = new LinkedList<T>();

        public LimitedStack(int capacity)
        {
            this.capacity = capacity;
        }

        public void Clear()
        {
            undoStack.Clear();
        }

        public void Push(T item)
        {

            // At capacity the oldest entry, at the list's front, is removed before the new one
            // goes on the back, so capacity 10 keeps the last 10 pushes.
            if (undoStack.Count >= this.capacity)
            {
                undoStack.RemoveFirst();
            }
            undoStack.AddLast(item);
        }

        public T Pop()
        {
            // An empty stack returns the default of T instead of throwing.
            if (undoStack.Count == 0)
            {
                return default(T);
            }

            T last = undoStack.Last.Value;
            undoStack.RemoveLast();
            return last;
        }

        public bool IsEmpty()
        {
            return undoStack.Count == 0;
        }

    }
}
