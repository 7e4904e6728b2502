using System;
using System.Collections.Generic;
using System.Linq;

namespace DraftingService.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// Runs the action for each element as it passes; when runFirst is set, over the whole sequence before any element is passed on.
        /// </summary>
        public static IEnumerable<T> Do<T>(this IEnumerable<T> source, Action<T> action, bool runFirst)
        {
            if (runFirst)
            {
                var list = source.ToList();
                list.ForEach(action);
                return list;
            }

            // This is lazy: the action runs only when the result is enumerated, and again on each
            // enumeration.
            return source.Select(item =>
            {
                action(item);
                return item;
            });
        }

        public static int RemoveAll<T>(this ICollection<T> collection, Func<T, bool> predicate)
        {
            // Matches are copied first, since removing from the collection while enumerating it
            // would throw.
            var toRemove = collection.Where(predicate).ToList();
            foreach (var item in toRemove)
            {
                collection.Remove(item);
            }

            return toRemove.Count;
        }
    }
}
