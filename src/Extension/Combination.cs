using System.Collections.Generic;
using System.Linq;

namespace EvmeVo.Extension
{
    public static class Combination
    {
        /// <summary>
        /// Enumerates k-element selections in input order. Without repetition, each later element
        /// comes only from the positions after the current one, so {a,b,c} with k=2 yields ab, ac,
        /// bc and {a,a,b} yields aa, ab, ab. With repetition, every element is allowed at every
        /// position, so the result has n^k arrays.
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
                int index = 0;
                foreach (var item in items)
                {
                    index++;
                    var leftside = new[] { item };

                    IEnumerable<T> rightside;
                    if (withRepetition)
                        rightside = items;
                    else
                        rightside = items.Skip(index).ToList();

                    foreach (var subs in Enumerate(rightside, k - 1, withRepetition))
                        yield return leftside.Concat(subs).ToArray();
                }
            }
        }
    }
}
