/*
 * Base for typed row ids that wrap a long. Each subclass registers a factory under its own type,
 * and Create<T> looks that factory up to turn a raw database value into the typed id.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace QuabeNix.Data
{
    /// <summary>A typed row id; each kind registers its constructor so that queries can create it.</summary>
    [Serializable]
    public abstract class RowId
    {
        /// <summary>
        /// This is shared by all subclasses and threads; a later registration for the same type
        /// replaces the earlier one.
        /// </summary>
        static readonly ConcurrentDictionary<Type, Func<long, RowId>> Constructors = new ConcurrentDictionary<Type, Func<long, RowId>>();

        protected readonly long _value;

        protected RowId(long value)
        {
            _value = value;
        }

        public long Value => _value;

        protected static void AddConstructor(Type type, Func<long, RowId> constructor)
        {
            Constructors[type] = constructor;
        }

        protected static T Create<T>(object value, Func<long, T> constructor) where T : RowId
        {
            var id = value.AsLong();
            // Null, DBNull or text that isn't a number give a null id instead of an exception.
            return id.HasValue ? constructor(id.Value) : null;
        }

        protected static T Create<T>(long value, Func<long, T> constructor) where T : RowId
        {
            return constructor(value);
        }

        internal static T Create<T>(object value) where T : RowId
        {
            // This runs T's static constructor, so any registration made there has happened before
            // the lookup below; a type with no registration throws KeyNotFoundException.
            RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
            return (T)Create(value, Constructors[typeof(T)]);
        }

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => _value.ToString();
    }
}
