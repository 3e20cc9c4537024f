/*
 * Small helpers for sequences, dictionaries and data rows, several of which treat null or missing
 * entries as empty or default instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace QuabeNix
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Null counts as empty, so IsNotEmpty is false for null.
        /// </summary>
        public static bool IsEmpty(this IEnumerable values) => values == null || !values.Cast<object>().Any();

        public static bool IsNotEmpty(this IEnumerable values) => !values.IsEmpty();

        public static void ForEach<T>(this IEnumerable<T> values, Action<T> action)
        {
            foreach (var item in values)
            {
                action(item);
            }
        }

        /// <summary>
        /// Returns the same array or list when the sequence already is one, so changes to the
        /// result show in the source.
        /// </summary>
        public static T[] AsArray<T>(this IEnumerable<T> values) => values as T[] ?? values.ToArray();

        public static List<T> AsList<T>(this IEnumerable<T> values) => values as List<T> ?? values.ToList();

        public static HashSet<TKey> ToHashSet<T, TKey>(this IEnumerable<T> values, Func<T, TKey> selector) => new HashSet<TKey>(values.Select(selector));

        /// <summary>
        /// Every item must be found; with no items the result is true.
        /// </summary>
        public static bool ContainsAll<T>(this IEnumerable<T> values, params T[] items) => items.All(values.Contains);

        /// <summary>
        /// With no items IsOneOf is false, so IsNotOneOf is then true.
        /// </summary>
        public static bool IsOneOf<T>(this T value, params T[] items) => items.Contains(value);

        public static bool IsNotOneOf<T>(this T value, params T[] items) => !value.IsOneOf(items);

        /// <summary>The value under <paramref name="key"/>, or the default when there is none.</summary>
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> values, TKey key) =>
            key != null && values.TryGetValue(key, out var value) ? value : default;

        /// <summary>The value of <paramref name="columnName"/>, or null when the row has no such column.</summary>
        [CanBeNull]
        public static object GetValue(this DataRow row, string columnName) =>
            row.Table.Columns.Contains(columnName) ? row[columnName] : null;
    }
}
