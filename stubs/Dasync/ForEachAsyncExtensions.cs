// Stand-in for the Dasync.Collections (AsyncEnumerator) library, which the package registry here does not serve.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public static class ForEachAsyncExtensions
    {
        public static async Task ForEachAsync<T>(this IAsyncEnumerable<T> source, Action<T> action, CancellationToken cancellationToken)
        {
            await foreach (var item in source.WithCancellation(cancellationToken))
                action(item);
        }
    }
}
