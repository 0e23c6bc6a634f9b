/*
 * Splits a sequence by a predicate without copying it: FilterWhere wraps the source, enumeration
 * yields the non-matching items and FilteredItems yields the matching ones. Both are lazy LINQ
 * queries, so each enumeration walks the source again and calls the predicate anew. For source
 * 1,2,3,4 and an even test, enumerating gives 1,3 and FilteredItems gives 2,4.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIX.Clients.Utilities
{
    public static class EnumerableUtilities
    {
        public static FilteredEnumerable<T> FilterWhere<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return new FilteredEnumerable<T>(source, predicate);
        }
    }

    // Enumerates the items not matching the predicate; FilteredItems holds the matching ones.
    public class FilteredEnumerable<T> : IEnumerable<T>
    {
        private readonly IEnumerable<T> source;
        private readonly Func<T, bool> predicate;

        public FilteredEnumerable(IEnumerable<T> source, Func<T, bool> predicate)
        {
            this.source = source;
            this.predicate = predicate;
        }

        public IEnumerable<T> FilteredItems
        {
            get { return source.Where(predicate); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return source.Where(x => !predicate(x)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
