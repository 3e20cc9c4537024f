/*
 * Base exception for hardware scan failures: appends the Win32 error code and its system message
 * to the text, wraps a Win32Exception as inner exception and stores the code under "Error Code" in
 * Data.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace QuabeNix.GalmeVia
{
    [Serializable]
    internal class HardwareScannerException : Exception
    {
        protected HardwareScannerException(String message, Int32 errorCode)
            : base(message + " error {0} {1}".FormatWith(errorCode, new Win32Exception(errorCode).Message), new Win32Exception(errorCode))
        {
            Data["Error Code"] = errorCode;
        }

        protected HardwareScannerException([NotNull] SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
