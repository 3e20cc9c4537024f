/*
 * Wraps any value and converts it through the AsString, AsInt, AsLong, AsBool and AsDateTime
 * extensions. Where a conversion gives null, it gives 0, false, DateTime.MinValue or the caller's
 * default instead. AsDateTime0 keeps the null.
 */
using System;

namespace QuabeNix.Reflection
{
    /// <summary>A loosely typed value whose conversions give a default where they can't convert.</summary>
    public readonly struct Reflected
    {
        readonly object _value;

        public Reflected(object value)
        {
            _value = value;
        }

        public string AsString() => _value.AsString();

        public int AsInt() => _value.AsInt() ?? 0;

        public int AsInt(int defaultValue) => _value.AsInt() ?? defaultValue;

        public long AsLong() => _value.AsLong() ?? 0;

        public bool AsBool() => _value.AsBool() ?? false;

        public DateTime AsDateTime() => _value.AsDateTime() ?? DateTime.MinValue;

        public DateTime? AsDateTime0() => _value.AsDateTime0();
    }
}
