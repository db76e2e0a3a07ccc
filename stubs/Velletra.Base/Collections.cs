// Stand-in for the Velletra.Base library (Velletra.Base.Collections).
using System;
using System.Collections.Generic;

namespace Velletra.Base.Collections
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}
