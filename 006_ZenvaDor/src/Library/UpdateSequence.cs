using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenvaDor.Library
{
    /// <summary>
    /// Runs an async update over a set of items strictly in sequence, each update finishing before the next item starts.
    /// </summary>
    public static class UpdateSequence
    {
        public static async Task RunInOrder<T>(IEnumerable<T> items, Func<T, Task> update)
        {
            foreach (T item in items)
            {
                // Awaiting inside the loop keeps updates sequential, and an exception stops the
                // remaining items.
                await update(item);
            }
        }
    }
}
