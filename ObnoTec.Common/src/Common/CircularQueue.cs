/*
 * Fixed-capacity FIFO queue built on Queue<T>. Enqueue on a full queue first drops the oldest
 * item, so the queue holds the most recent Capacity items in arrival order. Dequeue and Peek throw
 * InvalidOperationException on an empty queue, as Queue does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Common
{
    public class CircularQueue<T>
    {
        private Queue<T> _queue;
        private int _capacity;

        public CircularQueue(int capacity)
        {
            _queue = new Queue<T>(capacity);
            _capacity = capacity;
        }

        public int Count => _queue.Count;
        public int Capacity => _capacity;
        public bool IsEmpty => _queue.Count == 0;
        public bool IsFull => _queue.Count == _capacity;

        public void Enqueue(T item)
        {
            // With capacity 3, enqueuing 1 to 4 drops 1 and leaves 2, 3, 4.
            if (_queue.Count >= _capacity)
                _queue.Dequeue(); // Drop oldest

            _queue.Enqueue(item);
        }

        public T Dequeue() => _queue.Dequeue();
        public T Peek() => _queue.Peek();
        public void Clear() => _queue.Clear();
        public T[] ToArray() => _queue.ToArray();

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= _queue.Count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                // Index 0 is the oldest item. ElementAt enumerates up to the index, so each lookup
                // costs time proportional to the index.
                return _queue.ElementAt(index);
            }
        }
    }
}
