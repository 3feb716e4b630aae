// Stand-in for Ixdavan.Infrastructure.Utils (the maker's library, not to be had here): only the members ObriRo calls.
using System;
using System.Threading.Tasks;

namespace Ixdavan.Infrastructure.Utils.Threading
{
    /// <summary>
    /// Runs an asynchronous call to its end on a thread-pool thread, so a synchronous caller
    /// cannot deadlock on a captured context.
    /// </summary>
    public static class AsyncHelper
    {
        public static T RunSync<T>(Func<Task<T>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
