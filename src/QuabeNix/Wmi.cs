/*
 * Runs WQL queries and path lookups against WMI through System.Management and returns each object
 * found as a DataRow, whose columns are its properties plus its WMI path. Query and QueryOne go
 * through QueryManagementObjects, which reads results under the shared QueryTimeout, and ToRows
 * then turns them into rows of one DataTable. Lookup fetches a single object by its path and
 * builds its row the same way. Both run inside Translate, which turns not-found and
 * generic-failure errors into this library's own exceptions. CallMethod and Escape help with
 * method calls and with quoted WQL literals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management;

namespace QuabeNix
{
    /// <summary>WQL queries, with each object as a row: its properties, and its path in the "wmi-path" column.</summary>
    public static class Wmi
    {
        const string DefaultScope = @"root\cimv2";
        const string PathColumn = "wmi-path";

        /// <summary>
        /// Static, so it is shared by every query in the process; it becomes the enumeration
        /// timeout of each search.
        /// </summary>
        public static TimeSpan QueryTimeout { get; set; } = TimeSpan.FromMinutes(1);

        public static DataRow[] Query(string wql) => Query(DefaultScope, wql);

        public static DataRow[] Query(string scope, string wql) => ToRows(QueryManagementObjects(scope, wql, int.MaxValue));

        [CanBeNull]
        public static DataRow QueryOne(string wql) => QueryOne(DefaultScope, wql);

        /// <summary>
        /// Asks WMI for at most one object; FirstOrDefault gives null when the query matches none.
        /// </summary>
        [CanBeNull]
        public static DataRow QueryOne(string scope, string wql) => ToRows(QueryManagementObjects(scope, wql, 1)).FirstOrDefault();

        public static IEnumerable<ManagementBaseObject> QueryManagementObjects(string scope, string wql, int maximum)
        {
            var options = new EnumerationOptions { Timeout = QueryTimeout, ReturnImmediately = true, Rewindable = false };
            return Translate(() =>
            {
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), options))
                using (var results = searcher.Get())
                {
                    // The list is built inside the using blocks, so enumeration and any WMI error
                    // it raises finish within Translate, before the collection and searcher are
                    // disposed.
                    return results.Cast<ManagementBaseObject>().Take(maximum).ToList();
                }
            }, wql);
        }

        /// <summary>The object at a WMI path, such as a reference property's value.</summary>
        public static DataRow Lookup(string path) =>
            Translate(() =>
            {
                var item = new ManagementObject(path);
                // Get binds the object now, so a missing path fails here inside Translate rather
                // than on the first property read.
                item.Get();
                return ToRows(new[] { item }).First();
            }, path);

        /// <summary>Calls a method of the object with name/value pairs of in-parameters, and gives its out-parameters.</summary>
        [CanBeNull]
        public static ManagementBaseObject CallMethod(this ManagementObject instance, string methodName, object[] parameters = null)
        {
            ManagementBaseObject inParameters = null;
            if (parameters != null && parameters.Length > 0)
            {
                inParameters = instance.GetMethodParameters(methodName);
                // Items pair up as name then value; a trailing unpaired item is skipped, so three
                // items set one parameter.
                for (var i = 0; i + 1 < parameters.Length; i += 2)
                {
                    inParameters[parameters[i].AsString()] = parameters[i + 1];
                }
            }
            return instance.InvokeMethod(methodName, inParameters, null);
        }

        /// <summary>Escapes a value for a quoted WQL string.</summary>
        public static string Escape(string value) => value.AsString().Replace(@"\", @"\\").Replace("'", @"\'").Replace("\"", "\\\"");

        static DataRow[] ToRows(IEnumerable<ManagementBaseObject> items)
        {
            // One table serves every item, so its columns are the union of all the items' property
            // names, each typed object.
            var table = new DataTable();
            var rows = new List<DataRow>();
            foreach (var item in items)
            {
                var row = table.NewRow();
                foreach (var property in item.Properties)
                {
                    if (!table.Columns.Contains(property.Name))
                    {
                        table.Columns.Add(property.Name, typeof(object));
                    }
                    row[property.Name] = property.Value ?? DBNull.Value;
                }
                if (!table.Columns.Contains(PathColumn))
                {
                    table.Columns.Add(PathColumn, typeof(object));
                }
                // __PATH is a system property and not among Properties, so it is read by name.
                row[PathColumn] = item["__PATH"] ?? DBNull.Value;
                rows.Add(row);
            }
            rows.ForEach(table.Rows.Add);
            return rows.ToArray();
        }

        /// <summary>
        /// Only NotFound, InvalidClass, InvalidNamespace and Failed are translated; other
        /// ManagementException codes and other exceptions pass through unchanged. The query or path
        /// goes into the new exception's message.
        /// </summary>
        static T Translate<T>(Func<T> query, string what)
        {
            try
            {
                return query();
            }
            catch (ManagementException e) when (e.ErrorCode == ManagementStatus.NotFound || e.ErrorCode == ManagementStatus.InvalidClass || e.ErrorCode == ManagementStatus.InvalidNamespace)
            {
                throw new WmiNotFoundException(what, e);
            }
            catch (ManagementException e) when (e.ErrorCode == ManagementStatus.Failed)
            {
                throw new WmiGenericFailureException(what, e);
            }
        }
    }
}
