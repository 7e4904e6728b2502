using System;
using System.Collections.Generic;
using System.Linq;

namespace BradaRio.Shared.Utils
{
    public static class EnumerableExtensions
    {
        public static TSource MaxByOrDefault<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
        {
            // The Any check makes an empty source yield default for every TSource. The source is
            // enumerated twice.
            return source.Any() ? source.MaxBy(selector) : default;
        }
    }
}
