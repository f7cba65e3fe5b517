/*
 * Collects the values `select` picks from an item and, recursively, from every item its
 * `recurrence` function yields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath;
using SMath.Math;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Controls;

public static class Extensions
{
    public static IEnumerable<TReturn> Recursive<TItem, TReturn>(this TItem item,
               Func<TItem, IEnumerable<TReturn>> select,
               Func<TItem, IEnumerable<TItem>> recurrence)
    {
        // `Union` keeps each value once, so a value reached along two paths appears a single time.
        return select(item).Union(recurrence(item).SelectMany(child => child.Recursive(select, recurrence)));
    }
}
