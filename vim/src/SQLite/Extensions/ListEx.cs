/*
 * Adds a dictionary entry and reports success, turning the ArgumentException that Add throws, as
 * on an existing key, into false.
 */
using System;
using System.Collections.Generic;

namespace SQLite.Extensions
{
    public static class ListEx
    {

        public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
        {
            try
            {
                dict.Add(key, value);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

    }

}
