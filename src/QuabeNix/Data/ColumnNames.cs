/*
 * Parses a comma-separated text into trimmed column names, and prints them back joined by ", ".
 */
using System;
using System.Linq;

namespace QuabeNix.Data
{
    /// <summary>A comma separated list of column names, such as <c>(ColumnNames)"A, B"</c>.</summary>
    public readonly struct ColumnNames
    {
        ColumnNames(string[] names)
        {
            Names = names;
        }

        public string[] Names { get; }

        /// <summary>
        /// Blank entries are dropped, so " A, ,B," gives A and B.
        /// </summary>
        public static implicit operator ColumnNames(string names) =>
            new ColumnNames(names.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToArray());

        /// <summary>
        /// A default instance has null Names and prints as empty text.
        /// </summary>
        public override string ToString() => string.Join(", ", Names ?? Array.Empty<string>());
    }
}
