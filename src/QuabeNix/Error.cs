/*
 * Wraps an exception so it can be stored as JSON. The constructor copies the exception's Data with
 * keys turned into strings. EncodeAsString writes type, message, data, stack trace and the inner
 * exceptions, nested one inside another, and relaxed escaping leaves non-ASCII text unescaped. A
 * null exception maps to the shared Empty instance, which encodes to empty text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuabeNix
{
    /// <summary>An exception as it is stored in the database: type, message, data, stack trace and inner errors.</summary>
    public sealed class Error
    {
        /// <summary>
        /// This shared instance stands for "no error"; IsEmpty is true for it.
        /// </summary>
        public static readonly Error Empty = new Error(null);

        readonly Exception _exception;

        Error(Exception exception)
        {
            _exception = exception;
            Data = new Dictionary<string, object>();
            if (exception != null)
            {
                foreach (DictionaryEntry entry in exception.Data)
                {
                    // Keys become text through AsString, so two keys with the same text keep the
                    // later value.
                    Data[entry.Key.AsString()] = entry.Value;
                }
            }
        }

        public IDictionary<string, object> Data { get; }

        public bool IsEmpty => _exception == null;

        public static Error Create([CanBeNull] Exception exception) => exception == null ? Empty : new Error(exception);

        /// <summary>The error as JSON text; empty for <see cref="Empty"/>.</summary>
        public string EncodeAsString() => IsEmpty ? string.Empty : JsonSerializer.Serialize(Encode(_exception, Data), new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        /// <summary>
        /// Encoding is recursive: each level's Data values are written as text, and Inner is null
        /// at the innermost exception, so an exception with one inner exception gives two nested
        /// objects.
        /// </summary>
        static Dictionary<string, object> Encode(Exception exception, IDictionary<string, object> data) => new Dictionary<string, object>
        {
            ["Type"] = exception.GetType().FullName,
            ["Message"] = exception.Message,
            ["Data"] = data.ToDictionary(item => item.Key, item => item.Value.AsString()),
            ["StackTrace"] = exception.StackTrace,
            ["Inner"] = exception.InnerException == null
                ? null
                : Encode(exception.InnerException, new Error(exception.InnerException).Data)
        };

        /// <summary>
        /// Gives the same JSON text as EncodeAsString, or empty text for Empty.
        /// </summary>
        public override string ToString() => EncodeAsString();
    }
}
