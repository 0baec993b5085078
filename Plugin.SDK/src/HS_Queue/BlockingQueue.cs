using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

using System.Threading;

namespace Plugin.SDK.HS_Queue
{
    /// <summary>
    /// Exposes a collection that can be added to and removed from by multiple threads.
    /// </summary>
    /// <remarks>
    /// This wraps the <see cref="BlockingCollection{T}"/>.
    /// </remarks>
    public class BlockingQueue<T>
    {
        private BlockingCollection<T> _queue;
        /// <summary>
        /// -1 marks an unbounded queue. isFull compares Count against this value, so an unbounded
        /// queue never reports full.
        /// </summary>
        private int _maximum = -1;//max size
        private CancellationTokenSource src = new CancellationTokenSource();

        /// <summary>
        /// Initializes a new instance of the <see cref="BlockingQueue{T}"/> class.
        /// </summary>
        public BlockingQueue()
        {
            _queue = new BlockingCollection<T>();
            
        }
        public BlockingQueue(int maximum)//set max size
        {
            // BlockingCollection rejects a capacity below 1 with ArgumentOutOfRangeException; once
            // the queue holds this many items, Put blocks until a Get frees a slot.
            _queue = new BlockingCollection<T>(maximum);
            _maximum = maximum;
        }

        /// <summary>
        /// Puts the specified data into the collection.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <exception cref="InvalidOperationException">
        /// The underlying collection didn't accept the item.
        /// </exception>
        public void Put(T data)
        {
            
            _queue.Add(data, src.Token);
        }
        public void Put(T data, CancellationToken cancellationToken)
        {
            try
            {
                // Waits while the queue is at capacity; a cancel during that wait surfaces as
                // OperationCanceledException.
                _queue.Add(data, cancellationToken);
            }
            catch (System.OperationCanceledException ex)
            {
                // The rethrown exception carries no cancellation token, so callers cannot read
                // which token fired from it.
                throw new System.OperationCanceledException();
                
            }
        }
        public bool Put(T data, int timeout)
        {
            return _queue.TryAdd(data,timeout, src.Token);

        }
        public bool Put(T data, int timeout, CancellationToken cancellationToken)
        {
            try
            {
                return _queue.TryAdd(data, timeout, cancellationToken);
            }
            catch (System.OperationCanceledException ex)
            {
                throw new System.OperationCanceledException();
            }
        }
        /// <summary>
        /// Gets the data out of the collection in a blocking non-busy wait manner.
        /// </summary>
        /// <returns>The item taken from the collection</returns>
        public T Get()
        {
            T result;
            // A timeout of -1 waits without limit, so this returns only once an item arrives.
            _queue.TryTake(out result, Timeout.Infinite, src.Token);
            return result;
        }
        public T Get(CancellationToken cancellationToken)
        {
            T result;
            try
            {
                _queue.TryTake(out result, Timeout.Infinite, cancellationToken);
            }
            catch (System.OperationCanceledException ex)
            {
                throw new System.OperationCanceledException();
            }
            return result;
        }
        public T Get(int timeout)
        {
            T result;
            // If the timeout in milliseconds elapses first, TryTake leaves result as default(T),
            // so a null or zero return looks the same as a stored default item.
            _queue.TryTake(out result, timeout, src.Token);
            return result;
        }
        public T Get(int timeout,CancellationToken cancellationToken)
        {
            T result;
            try
            {
                _queue.TryTake(out result, timeout,cancellationToken);
            }
            catch (System.OperationCanceledException ex)
            {
                throw new System.OperationCanceledException();
            }
            return result;
        }

        /// <summary>
        /// Gets the Count of Queue
        /// </summary>
        public int Count()
        {
            return _queue.Count;
        }

        /// <summary>
        /// Check Queue Is Full
        /// </summary>
        /// <returns>Return true , if Queue is full</returns>
        public bool isFull()
        {
            if(_queue.Count == _maximum)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check Queue Is Empty
        /// </summary>
        /// <returns>Return true , if Queue is empty</returns>
        public bool isEmpty()
        {
            if (_queue.Count == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get the Maximum Number
        /// </summary>
        /// <returns></returns>
        public int Maximum()
        {
            return _maximum;
        }

        /// <summary>
        /// Clear Queue
        /// </summary>
        public void Clear()
        {
            // Count is read again on each pass, so items other threads add during the loop are
            // removed too. TryTake without a timeout returns at once when nothing is left.
            while(_queue.Count > 0)
            {
                T throwaway;
                _queue.TryTake(out throwaway);
            }
        }

        /// <summary>
        /// Peek the Element to the Top of Queue
        /// </summary>
        public T Peek()
        {
            if (_queue == null || _queue.Count == 0)
            {
                return default(T);
            }
            // The default backing store is a ConcurrentQueue, so enumeration starts at the oldest
            // item, the one Get would return next.
            return _queue.ElementAt(0);
        }

        ///<summary>
        ///Cancel Get/Put function: a Get or Put without a token of its own, blocked now or called
        ///later, ends with OperationCanceledException
        ///</summary>
        public void Cancel() {
            src.Cancel(false);
        }
    }
}
