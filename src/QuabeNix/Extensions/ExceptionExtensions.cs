using System;

namespace QuabeNix
{
    public static class ExceptionExtensions
    {
        /// <summary>The exception with its inner exceptions and all their stack traces.</summary>
        public static string GetFullStackTrace(this Exception exception) => exception.AsString();
    }
}
