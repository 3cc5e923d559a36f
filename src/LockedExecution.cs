using System;
using System.Collections.Concurrent;

namespace QuaraNo.Common.Threading
{
    public class LockedExecution<T>
    {
        private readonly ConcurrentDictionary<T, object> locks = new ConcurrentDictionary<T, object>();

        /// <summary>
        /// Runs the action on the calling thread while holding the lock for the key, so calls with
        /// the same key run one at a time and calls with different keys run at the same time.
        /// </summary>
        public virtual void Execute(T key, Action<T> action)
        {
            lock (locks.GetOrAdd(key, _ => new object()))
            {
                action(key);
            }
        }
    }
}
