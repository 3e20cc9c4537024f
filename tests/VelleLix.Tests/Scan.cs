using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace VelleLix.Tests
{
    /// <summary>
    /// One run of VelleLix as the server starts it: a folder with scanner.db made from src/scanner.sql, a machine
    /// folder for the stand-in Windows host, and the program started on them.
    /// </summary>
    internal sealed class Scan : IDisposable
    {
        public Scan(params string[] scannerTypes)
        {
            // A fresh folder per scan, so tests never share a database.
            Folder = Directory.CreateTempSubdirectory("vellelix-").FullName;
            Directory.CreateDirectory(Machine);
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scanner.sql")));
            if (scannerTypes.Length > 0)
            {
                // Keeps only the named scanner types; with no types every scanner of scanner.sql
                // stays.
                Execute("delete from Scanners where Type not in (" + string.Join(", ", scannerTypes.Select(item => "'" + item + "'")) + ")");
            }
            // The log file exists, empty, before the program writes to it.
            File.WriteAllText(LogFile, string.Empty);
        }

        public string Folder { get; }

        /// <summary>The project's folder, above the test's output.</summary>
        public static string Repository
        {
            get
            {
                var folder = new DirectoryInfo(AppContext.BaseDirectory);
                // Climbs from the test output to the first folder that holds stubs. If none does,
                // Parent becomes null and the loop throws.
                while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                {
                    folder = folder.Parent;
                }
                return folder.FullName;
            }
        }

        public string Machine => Path.Combine(Folder, "machine");

        public string Database => Path.Combine(Folder, "scanner.db");

        public string LogFile => Path.Combine(Folder, "log.txt");

        /// <summary>Environment variables of the Windows host (SystemDrive...) that the program is started with.</summary>
        public Dictionary<string, string> Environment { get; } = new Dictionary<string, string>();

        public string Log => File.ReadAllText(LogFile);

        /// <summary>Writes a file of the machine description, such as wmi.json or registry.reg.</summary>
        public Scan With(string fileName, string text)
        {
            // Every ' becomes ", so JSON and .reg text can be written inside verbatim strings. For
            // that reason no literal ' can be passed through.
            File.WriteAllText(Path.Combine(Machine, fileName), text.Replace('\'', '"'));
            return this;
        }

        /// <summary>Runs SQL on the input database (before the run).</summary>
        public void Execute(string sql, params object[] args)
        {
            // Without pooling the file is closed on dispose, so nothing holds it open when the
            // program runs.
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Database, Pooling = false }.ToString()))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                for (var i = 0; i < args.Length; i++)
                {
                    // Arguments are bound as @0, @1 and so on, in order.
                    command.Parameters.AddWithValue("@" + i, args[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Starts VelleLix in the scan folder on the database and the log file.</summary>
        public string Run() => Start(Folder, Database, LogFile);

        /// <summary>Starts VelleLix in a working folder with these arguments (none: the way it runs by itself).</summary>
        public string Start(string workingDirectory, params string[] args)
        {
            // In a session of its own, as a program a Windows user starts; a container's shell may have none (session 0).
            var start = new ProcessStartInfo("setsid") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
            // -w makes setsid wait for dotnet, so WaitForExit covers the whole run.
            start.ArgumentList.Add("-w");
            start.ArgumentList.Add("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VelleLix.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // The stand-in host's programs (SCHTASKS) and PowerShell modules (BitLocker) are found as Windows finds its own.
            var stubs = Path.Combine(Repository, "stubs");
            start.Environment["WINDOWS_HOST"] = Machine;
            // The stubs' bin comes first, so its programs are found before any of the host's.
            start.Environment["PATH"] = Path.Combine(stubs, "bin") + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH");
            start.Environment["PSModulePath"] = Path.Combine(stubs, "Modules");
            // Set last, so a test's variables override the ones above.
            foreach (var variable in Environment)
            {
                start.Environment[variable.Key] = variable.Value;
            }
            using (var process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read, so
                // neither pipe can fill and stall the process.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        /// <summary>The rows of a query on the scanned database, which VelleLix left gzip-compressed.</summary>
        public List<Dictionary<string, object>> Rows(string sql)
        {
            // Decompresses into read.db on every call. It works only after a Run has left the
            // database gzip-compressed.
            var copy = Path.Combine(Folder, "read.db");
            using (var input = new GZipStream(File.OpenRead(Database), CompressionMode.Decompress))
            using (var output = File.Create(copy))
            {
                input.CopyTo(output);
            }
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Pooling = false }.ToString()))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<Dictionary<string, object>>();
                    while (reader.Read())
                    {
                        // DB nulls become null, and Lines joins them as empty fields.
                        rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, item => reader.IsDBNull(item) ? null : reader.GetValue(item)));
                    }
                    return rows;
                }
            }
        }

        /// <summary>The rows of a query, each as its values joined by '|'.</summary>
        public string[] Lines(string sql) => Rows(sql).Select(row => string.Join("|", row.Values)).ToArray();

        public void Dispose()
        {
            try
            {
                // An IOException from files still open is ignored, so cleanup never fails a test.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
