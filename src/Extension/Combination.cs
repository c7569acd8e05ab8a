using System.Collections.Generic;
using System.Linq;

namespace EvmeVo.Extension
{
    public static class Combination
    {
        /// <summary>
        /// Enumerates k-element selections in input order. Without repetition, each later element
        /// comes only from those after the current one, so {a,b,c} with k=2 yields ab, ac, bc. With
        /// repetition, every element is allowed at every position, so the result has n^k arrays.
        /// </summary>
        public static IEnumerable<T[]> Enumerate<T>(this IEnumerable<T> items, int k, bool withRepetition = false)
        {
            if (k == 1)
            {
                foreach (var item in items)
                    yield return new[] { item };
            }
            else
            {
                foreach (var item in items)
                {
                    var leftside = new[] { item };

                    IEnumerable<T> rightside;
                    if (withRepetition)
                        rightside = items;
                    else
                        rightside = items.SkipWhile(e => !e.Equals(item)).Skip(1).ToList();

                    foreach (var subs in Enumerate(rightside, k - 1, withRepetition))
                        yield return leftside.Concat(subs).ToArray();
                }
            }
        }
    }
}
