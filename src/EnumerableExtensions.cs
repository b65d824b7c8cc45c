/*
 * Builds the Cartesian product of several sequences.
 */
using System.Collections.Generic;
using System.Linq;

namespace PropertyCalculator
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<IEnumerable<T>> CrossProduct<T>(
        this IEnumerable<IEnumerable<T>> source)
        {
            // The seed is one empty sequence, so {{1,2},{3,4}} yields [1,3],[2,3],[1,4],[2,4], and
            // any empty inner sequence makes the whole result empty.
            return source.Aggregate((IEnumerable<IEnumerable<T>>)new[] { Enumerable.Empty<T>() },
                (acc, src) =>
                    from item in src
                    from accSequence in acc
                    select accSequence.Concat(new[] { item }));
        }
    }
}
