/*
 * Hands items between threads in FIFO order under a lock on the inner queue: Enqueue adds an item
 * and wakes one waiter, and Dequeue blocks until an item is available.
 */
using System.Collections.Generic;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    class BlockingQueue<T>
    {
        private readonly Queue<T> queue = new Queue<T>();

        internal void Enqueue(T item)
        {
            lock(queue) 
            {
                queue.Enqueue(item);
                Monitor.Pulse(queue);
            }
        }
        internal T Dequeue(int timeout = -1)
        {
            T retVal;
            lock(queue) 
            {
                while(queue.Count == 0)
                {
                    // A positive timeout is in milliseconds and returns default(T) once a wait
                    // expires; zero or negative waits without limit.
                    if(timeout > 0) 
                    {
                        if(Monitor.Wait(queue, timeout))
                            continue;
                        return default(T);
                    }
                    else
                        Monitor.Wait(queue);
                }
                retVal = queue.Dequeue();
            }
            return retVal;
        }
    }
}
