using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using QuabeNix.ActiveDirectory;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Management;

namespace QuabeNix.GalmeVia
{
    class Program
    {
        /// <summary>
        /// The streams stay open for the life of the process; disposing them would release the
        /// locks.
        /// </summary>
        readonly List<FileStream> _fileLocks = new List<FileStream>();
        bool DisableStepFiles;

        public Program()
        {
            ProgramInfo.Initialize<ProgramInfo>(show: false);
        }

        public IProgramInfo Info => ProgramInfo.Root;

        void LockFiles()
        {
            // I've observed very strange behavior where:
            // This program can be deleted and all files will be removed, save the .db file which is open.
            // Unlike other aggregate folders, there is no deletion cycle. Scanners are updated via file copy.

            // By locking all the program's files at startup, they can not be removed or modified as easily.

            var queue = new Queue<string>(Directory.GetFiles(Directory.GetCurrentDirectory(), "*.dll"));
            // Each file gets up to 11 attempts, 3 seconds apart, so about 30 seconds, before it is
            // skipped without an error.
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                var repeat = 10;
                FileStream fileStream = null;
                while (true)
                {
                    try
                    {
                        // FileShare.Read lets others read the file but blocks writes and deletion
                        // while the stream is open.
                        fileStream = new FileStream(item, FileMode.Open, FileAccess.Read, FileShare.Read);
                        fileStream.ReadByte();
                        _fileLocks.Add(fileStream);
                        break; // Success! :D
                    }
                    catch (Exception)
                    {
                        if (fileStream != null)
                        {
                            fileStream.Close();
                        }
                        if (repeat-- > 0)
                        {
                            // Try again...
                            Thread.Sleep(TimeSpan.FromSeconds(3));
                        }
                        else
                        {
                            break; // Give up on this file.
                        }
                        continue;
                    }
                }
            }
        }

        static void Main(string[] args)
        {
            try
            {
                var program = new Program();
                // Lock files down only when running by itself, not from ZALVOTO's scanner
                if (args.Length == 0) { program.LockFiles(); }
                program.ProcessArguments(args);
                TargetScanner lastScanner = null;

                var sqliteFileName = DatabaseManager.Current.FileName;
                // The database is gzipped between runs. It is expanded here before any connection
                // opens and compressed again at the end.
                Compression.TryDecompressFileFromGzipInPlace(sqliteFileName);

                File.WriteAllText(Path.Combine(DatabaseManager.Current.DirectoryName, "output.log"), string.Empty);

                using (var db = DatabaseManager.Current.Connect())
                {
                    program.DisableStepFiles = db.QueryBoolean("select Value from Settings where Name = @0", "DisableStepFiles");
                    // All scanners share one transaction. A failing scanner records its error and
                    // the loop continues. A failed commit is swallowed, and the run's data is lost
                    // with it.
                    using (var trans = db.BeginTransaction())
                    {
                        try
                        {
                            // These settings are read before any scanner runs, because scanners
                            // use Wmi.QueryTimeout and the registered LDAP settings.
                            program.ReadWmiTimeout();
                            program.ReadAndRegisterLDAPConfiguration();
                            foreach (var scanner in TargetScanner.OpenAll())
                            {
                                scanner.WriteLog("Starting");
                                program.WriteStep(scanner.Name);

                                try
                                {
                                    scanner.Scan();
                                    scanner.WriteLog("Finished");
                                }
                                catch (Exception e)
                                {
                                    var error = QuabeNix.Error.Create(e);
                                    error.Data["Scanner*"] = scanner.Name;

                                    // Lock is normal here due to PowerShellScanners already being in a transaction.
                                    db.Execute("update Scanners set Error = @1 where ScannerId = @0", scanner.ScannerId, error.EncodeAsString());
                                    scanner.WriteLog(e.GetFullStackTrace());
                                }
                                // Used only as a log target after the loop. It stays null when no
                                // scanner ran, and those size logs are then skipped.
                                lastScanner = scanner;
                            }
                        }
                        finally
                        {
                            try
                            {
                                trans.Commit();
                            }
                            catch (Exception)
                            {
                                // Drop the transaction without failing.
                            }
                        }
                    }
                    // We need to close everything to allow for file decompression.
                    SqliteConnection.ClearAllPools();

                    lastScanner?.WriteLog($"FileSize {sqliteFileName}: {FileSystem.SafeGetFileSizeFormatted(sqliteFileName)}");

                    var backupName = $"{sqliteFileName}.bak";
                    // Backs up the uncompressed database. A missing backup is only reported to the
                    // event log and does not fail the run.
                    db.Backup(backupName, CancellationToken.None);
                    if (!FileSystem.SafeFileExists(backupName))
                    {
                        program.WriteEventLog("Database backup not created : {0}".FormatWith(backupName));
                    }

                    lastScanner?.WriteLog($"FileSize {backupName}: {FileSystem.SafeGetFileSizeFormatted(backupName)}");
                }

                // We need to close everything to allow for compression.
                SqliteConnection.ClearAllPools();
                try
                {
                    // Compression needs every pooled connection closed, hence the ClearAllPools
                    // just above. A failure is rethrown to the outer catch, which writes
                    // output.log.
                    Compression.CompressFileToGzipInPlace(sqliteFileName);
                }
                catch (Exception e)
                {
                    lastScanner?.WriteLog(e.GetFullStackTrace());
                    throw;
                }

                lastScanner?.WriteLog($"FileSize {sqliteFileName}: {FileSystem.SafeGetFileSizeFormatted(sqliteFileName)}");
                program.WriteStep("Returning Data");
            }
            catch (Exception e)
            {
                ProgramInfo.TryLogLastWillAndTestament(e, e.Message);
                // One more effort to record an error, in case the database isn't fully accessible.
                File.WriteAllText("output.log", QuabeNix.Error.Create(e).EncodeAsString());
            }
        }

        void ProcessArguments(string[] args)
        {
            var schema = new Schema(Path.Combine(AppInfo.Executing.AssemblyDirectory, "scanner.db"));
            // The first argument is used as the database path only if that file exists. The second
            // is used as the log file only if it also exists. Otherwise scanner.db next to the
            // assembly is used.
            if (args.Length > 0 && File.Exists(args[0]))
            {
                schema = new Schema(args[0]);
                DatabaseManager.Initialize(schema, new TargetDatabaseConfig(schema));
                if (args.Length > 1 && File.Exists(args[1]))
                {
                    TargetScanner.SetLogFile(args[1]);
                }
                return;
            }
            // No database path is provided, so use path of VelleLix root folder.
            DatabaseManager.Initialize(schema, new TargetDatabaseConfig(schema));
        }

        void ReadWmiTimeout()
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                var timeout = db.QueryInt("select Value from Settings where Name = 'WMI.Timeout'");
                // A missing or zero setting leaves the Wmi default timeout unchanged.
                if (timeout > 0)
                    Wmi.QueryTimeout = TimeSpan.FromSeconds(timeout);
            }
        }

        void ReadAndRegisterLDAPConfiguration()
        {
            ScannerLDAPConfigurationSettings ldapConfiguration;
            string error;
            using (var db = DatabaseManager.Current.Connect())
            {
                ldapConfiguration = ScannerLDAPConfigurationSettings.Read(db, out error);
            }

            if (ldapConfiguration == null)
            {
                var message = $"Failed to read LDAP configuration from the scan database: {error}";
                // The failure is deferred: it only throws when something resolves the LDAP
                // settings, so scanners that don't need them still run.
                Info.Register<IReadOnlyLDAPConfigurationSettings>(() => throw new InvalidOperationException(message));
                return;
            }
            
            Info.Register<IReadOnlyLDAPConfigurationSettings>(() => ldapConfiguration);
        }

        void WriteEventLog(string message)
        {
            using (var eventLog = Diagnostics.LogManager.OpenApplicationEventLog("ZALVOTOScanner"))
            {
                eventLog.Source = "ZALVOTOScanner";
                eventLog.WriteEntry(message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// This creates a file whose name begins with step. that indicates the
        /// current function of the scanner.
        /// </summary>
        /// <param name="title">A unique text to use for the step.</param>
        void WriteStep(string title)
        {
            if (DisableStepFiles) 
                return;

            try
            {
                // Only one step file exists at a time. The title is URL-encoded so it can be used
                // in a file name.
                Directory.GetFiles(DatabaseManager.Current.DirectoryName, "step.*.txt").ForEach(item => FileSystem.TryDeleteFile(item));
                var fileName = Path.Combine(DatabaseManager.Current.DirectoryName, "step." + title.UrlEncode() + ".txt");
                File.WriteAllText(fileName, string.Empty);
            }
            catch (Exception)
            {
                // The step file is non-critical, so ignore any failures.
            }
        }
    }
}
