using System;

namespace QuabeNix.GalmeVia {
    [Serializable]
    [PublicAPI]
    public sealed class FileScannerId : Data.RowId, IEquatable<FileScannerId>, IComparable<FileScannerId> {
        private FileScannerId(long value)
            : base(value) {
        }

        /// <summary>
        /// Registers a factory with the base type so RowId can build this subtype from a raw long.
        /// It runs before any static member here is first used.
        /// </summary>
        static FileScannerId() {
            AddConstructor(typeof(FileScannerId), l => new FileScannerId(l));
        }

        /// <summary>Compares the current instance with another object of the same type.</summary>
        /// <param name="other">An object to compare with this instance.</param>
        /// <returns>A 32-bit signed integer that indicates the relative order of the objects being compared.  The return value has these meanings: Value Meaning Less than zero This instance is less than <paramref name="other" />. Zero This instance is equal to <paramref name="other" />. Greater than zero This instance is greater than <paramref name="other" />. </returns>
        public int CompareTo(FileScannerId other) {
            // A null argument orders before every instance, so a non-null instance always compares
            // greater.
            return other == null ? 1 : _value.CompareTo(other._value);
        }

        /// <summary>
        ///     Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        ///     true if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(FileScannerId other) {
            return other != null && _value == other._value;
        }

        /// <summary>
        ///     Indicates whether this instance and a specified object are equal.
        /// </summary>
        /// <returns>
        ///     true if <paramref name="obj" /> and this instance are the same type and represent the same value; otherwise, false.
        /// </returns>
        /// <param name="obj">Another object to compare to. </param>
        /// <filterpriority>2</filterpriority>
        public override bool Equals(object obj) {
            // Any object that is not a FileScannerId, including null, compares unequal.
            return Equals(obj as FileScannerId);
        }

        [CanBeNull]
        public static FileScannerId Create(object value) {
            // The result may be null, as the attribute marks.
            return Create(value, item => new FileScannerId(item));
        }

        [CanBeNull]
        public static FileScannerId Create(long value) {
            return Create(value, item => new FileScannerId(item));
        }

        /// <summary>Returns the hash code for this instance.</summary>
        /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
        /// <filterpriority>2</filterpriority>
        public override int GetHashCode() {
            // This override accompanies the Equals overrides, which compare only _value.
            return base.GetHashCode();
        }

        public static bool operator ==(FileScannerId value1, FileScannerId value2) {
            //Both NULL or both are same instance?
            if ((object)value1 == null) {
                return (object)value2 == null;
            }

            if ((object)value2 == null) {
                return false;
            }

            return value1._value == value2._value;
        }

        public static bool operator !=(FileScannerId value1, FileScannerId value2) {
            return !(value1 == value2);
        }
    }
}
