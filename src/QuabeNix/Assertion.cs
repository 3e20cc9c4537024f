/*
 * Returns a reference unchanged, or throws when it is null.
 */
using System;

namespace QuabeNix
{
    public static class Assertion
    {
        /// <summary>
        /// The exception's parameter name is the type's short name, such as "String", not the
        /// argument's name.
        /// </summary>
        [NotNull]
        public static T NotNull<T>([CanBeNull] T value) where T : class => value ?? throw new ArgumentNullException(typeof(T).Name);
    }
}
