/*
 * Exception for a failure to open the hardware device database; it carries the error code, and the
 * private constructor supports deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace QuabeNix.GalmeVia
{
	[Serializable]
	internal sealed class OpenHardwareDatabaseException : HardwareScannerException
	{
		public OpenHardwareDatabaseException(int errorCode) : base("Failed to open hardware device database", errorCode) { }
		private OpenHardwareDatabaseException([NotNull] SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
