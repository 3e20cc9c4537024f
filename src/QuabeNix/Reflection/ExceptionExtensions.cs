using System;
using System.Runtime.ExceptionServices;

namespace QuabeNix.Reflection
{
    public static class ExceptionExtensions
    {
        /// <summary>Throws the exception again, keeping its original stack trace.</summary>
        public static void Rethrow(this Exception exception) => ExceptionDispatchInfo.Capture(exception).Throw();
    }
}
