/*
 * Exception for a failed SMBv1 server check. The public constructor fixes the message and keeps
 * the cause as the inner exception, and the protected one supports serialization.
 */
using System;
using System.Runtime.Serialization;
using QuabeNix;

namespace QuabeNix.GalmeVia
{
    [Serializable]
    public class SMBv1ScanException : Exception
    {
        protected SMBv1ScanException([NotNull] SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SMBv1ScanException(Exception inner)
            : base("SMBv1 server check failed", inner)
        {
        }
    }
}
