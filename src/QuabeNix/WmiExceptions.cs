using System;

namespace QuabeNix
{
    /// <summary>The WMI namespace, class or object asked for is not on this computer.</summary>
    public sealed class WmiNotFoundException : Exception
    {
        public WmiNotFoundException(string query, Exception inner) : base("Not found: " + query + " (" + inner.Message + ")", inner)
        {
        }
    }

    /// <summary>WMI failed to answer (a generic failure).</summary>
    public sealed class WmiGenericFailureException : Exception
    {
        public WmiGenericFailureException(string query, Exception inner) : base("Generic failure: " + query + " (" + inner.Message + ")", inner)
        {
        }
    }
}
