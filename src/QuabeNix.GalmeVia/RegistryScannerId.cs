/*
 * Typed row id for registry scanners that wraps a long. The static constructor registers a factory
 * with the base class, and equality, ordering and both operators compare the wrapped value.
 */
using System;
using QuabeNix.Data;

namespace QuabeNix.GalmeVia
{
	[Serializable, PublicAPI]
	public sealed class RegistryScannerId : RowId, IEquatable<RegistryScannerId>, IComparable<RegistryScannerId>
	{
		private RegistryScannerId(long value) : base(value) { }

		static RegistryScannerId()
		{
			AddConstructor(typeof(RegistryScannerId), l => new RegistryScannerId(l));
		}

		/// <summary>
		/// A null argument sorts first: any id compared with null returns 1.
		/// </summary>
		public int CompareTo(RegistryScannerId other) => (object)other == null ? 1 : _value.CompareTo(other._value);
		public bool Equals(RegistryScannerId other) => (object)other != null && _value == other._value;
		public override bool Equals(object obj) => Equals(obj as RegistryScannerId);
		[CanBeNull]
		public static RegistryScannerId Create(object value) => Create(value, item => new RegistryScannerId(item));
		[CanBeNull]
		public static RegistryScannerId Create(long value) => Create(value, item => new RegistryScannerId(item));
		public override int GetHashCode() => base.GetHashCode();
		/// <summary>
		/// Two nulls are equal, a null and a non-null are unequal, and otherwise the wrapped values
		/// decide.
		/// </summary>
		public static bool operator ==(RegistryScannerId value1, RegistryScannerId value2) { return (object)value1 == null ? (object)value2 == null : (object)value2 != null && value1._value == value2._value; }
		public static bool operator !=(RegistryScannerId value1, RegistryScannerId value2) => !(value1 == value2);
	}
}
