/*
 * Returns the last elements of a sequence by copying it into an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MonadoNext
{
    static class Sequence
    {
        public static IEnumerable<T> TakeLastCompatible<T>(this IEnumerable<T> source, int length)
        {
            var array = source.ToArray();
            // Lengths above the count return everything, and zero or negative lengths return
            // nothing.
            return array.Skip(Math.Max(0, array.Length - length));
        }
    }
}
