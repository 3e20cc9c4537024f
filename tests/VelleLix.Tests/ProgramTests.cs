/*
 * Starts the whole program on scan folders and checks its run-level behavior. This covers tables
 * per scanner, the log, step files, the database backup and gzip compression, failures kept to one
 * scanner, WMI timeouts, event log reports and fatal errors. StartBesideTheProgram covers the run
 * with no arguments, on a scanner.db in the program's own folder, and copies the result back so
 * the usual queries read it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace VelleLix.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Each class lists its key properties. The 'types' entry declares the unsigned CIM types
        /// of three numeric properties, which the memory module test expects as integers.
        /// </summary>
        internal const string Memory = @"{ 'root\\cimv2': {
            'Win32_PhysicalMemory': { 'keys': ['Tag'], 'types': { 'Capacity': 'uint64', 'Speed': 'uint32', 'TotalWidth': 'uint16' }, 'instances': [
                { 'Tag': 'Physical Memory 0', 'Speed': 3200, 'TotalWidth': 64, 'SerialNumber': 'A1', 'Model': 'M', 'Capacity': 17179869184, 'DeviceLocator': 'DIMM 0' },
                { 'Tag': 'Physical Memory 1', 'Speed': 2666, 'TotalWidth': 72, 'SerialNumber': 'B2', 'Model': 'M', 'Capacity': 8589934592, 'DeviceLocator': 'DIMM 1' } ] },
            'Win32_Environment': { 'keys': ['Name', 'UserName'], 'instances': [
                { 'UserName': '<SYSTEM>', 'Name': 'ComSpec', 'VariableValue': 'C:\\Windows\\system32\\cmd.exe' },
                { 'UserName': 'PC\\alice', 'Name': 'TEMP', 'VariableValue': 'C:\\Users\\alice\\Temp' } ] } } }";

        [Fact]
        public void ScanWritesTablesLogStepFileBackupAndCompressesTheDatabase()
        {
            using (var scan = new Scan("EnvironmentVariables", "MemoryModules").With("wmi.json", Memory))
            {
                scan.Run();

                Assert.Equal(2, scan.Rows("select * from MemoryModules").Count);
                Assert.Equal(2, scan.Rows("select * from EnvironmentVariables").Count);
                // The first two bytes 0x1f 0x8b are the gzip signature, so the database left after
                // the run is compressed.
                Assert.Equal(new byte[] { 0x1f, 0x8b }, File.ReadAllBytes(scan.Database).Take(2));
                Assert.True(File.Exists(scan.Database + ".bak"));
                Assert.True(File.Exists(Path.Combine(scan.Folder, "step.Returning+Data.txt")));
                Assert.Contains("[Memory Modules] Starting", scan.Log);
                Assert.Contains("[Environment Variables] Finished", scan.Log);
            }
        }

        [Fact]
        public void FailingScannerGetsItsErrorAndTheScannersAfterItStillRun()
        {
            // Renaming the class leaves MemoryModules without its WMI class, so its query fails
            // and the error names the absent class.
            using (var scan = new Scan("EnvironmentVariables", "MemoryModules").With("wmi.json", Memory.Replace("Win32_PhysicalMemory", "Win32_Other")))
            {
                scan.Run();

                Assert.Contains("Win32_PhysicalMemory", scan.Lines("select Error from Scanners where Type = 'MemoryModules'").Single());
                Assert.Empty(scan.Lines("select Error from Scanners where Type = 'EnvironmentVariables' and Error is not null"));
                Assert.Equal(2, scan.Rows("select * from EnvironmentVariables").Count);
            }
        }

        [Fact]
        public void SecondRunUnzipsTheDatabaseAndDisabledStepFilesAreNotWritten()
        {
            using (var scan = new Scan("EnvironmentVariables").With("wmi.json", Memory))
            {
                scan.Execute("update Settings set Value = 'true' where Name = 'DisableStepFiles'");

                scan.Run();
                scan.Run();

                // Each run adds rows rather than replacing them, so two runs give 2 + 2 = 4
                // environment variables. The second run has to read the database that the first
                // left compressed.
                Assert.Equal(4, scan.Rows("select * from EnvironmentVariables").Count);
                Assert.Empty(Directory.GetFiles(scan.Folder, "step.*"));
            }
        }

        [Fact]
        public void WmiTimeoutSettingLimitsQueries()
        {
            // The machine description delays this class by 2 seconds, longer than the 1 second
            // WMI.Timeout set below.
            using (var scan = new Scan("MemoryModules").With("wmi.json", Memory.Replace("'keys': ['Tag'],", "'keys': ['Tag'], 'delaySeconds': 2,")))
            {
                scan.Execute("update Settings set Value = '1' where Name = 'WMI.Timeout'");

                scan.Run();

                Assert.Contains("Timed out", scan.Lines("select Error from Scanners").Single());
            }
        }

        [Fact]
        public void MissingBackupIsReportedInTheEventLog()
        {
            using (var scan = new Scan("EnvironmentVariables").With("wmi.json", Memory))
            {
                // A directory at the backup path keeps the backup file from being created, and the
                // run reports this in the machine's event log.
                Directory.CreateDirectory(scan.Database + ".bak");

                scan.Run();

                Assert.Contains("Database backup not created", File.ReadAllText(Path.Combine(scan.Machine, "eventlog.json")));
            }
        }

        /// <summary>Starts VelleLix without arguments in its own folder, on a copy of the scan's database beside it.</summary>
        static void StartBesideTheProgram(Scan scan, Action start)
        {
            // The program is started in its build folder, where it looks for scanner.db when given
            // no arguments.
            var program = AppContext.BaseDirectory;
            File.Copy(scan.Database, Path.Combine(program, "scanner.db"), true);
            try
            {
                start();
                // The result is copied back only when start returns, so the scan's queries read
                // what the program wrote.
                File.Copy(Path.Combine(program, "scanner.db"), scan.Database, true);
            }
            finally
            {
                // Cleanup runs even when start throws and removes what the tests place or the
                // program leaves in the build folder. File.Delete does not throw for files that
                // are absent.
                foreach (var file in new[] { "Uptime.ps1", "Locked.dll", "scanner.db", "scanner.db.bak", "output.log" }.Concat(Directory.GetFiles(program, "step.*.txt")))
                {
                    File.Delete(Path.Combine(program, file));
                }
            }
        }

        [Fact]
        public void WithoutArgumentsItScansTheDatabaseBesideTheProgramAndHoldsItsFilesOpen()
        {
            var program = AppContext.BaseDirectory;
            using (var scan = new Scan("PowerShell"))
            {
                // The script lists the program's *.dll files that the process holds open.
                File.WriteAllText(Path.Combine(program, "Uptime.ps1"),
                    "(Get-ChildItem /proc/$PID/fd | ForEach-Object { $_.LinkTarget } | Where-Object { $_ -like '*.dll' -and (Split-Path $_) -eq $PWD.Path } | Sort-Object -Unique).Count");
                StartBesideTheProgram(scan, () => scan.Start(program));

                // The script's count must equal the number of .dll files in the build folder, so
                // every one of them is held open during the run.
                Assert.Equal(Directory.GetFiles(program, "*.dll").Length.ToString(), scan.Lines("select Value from PowerShellValues").Single());
            }
        }

        [Fact]
        public void AProgramFileThatStaysLockedIsLeftAfterItsRetriesAndTheScanRuns()
        {
            var program = AppContext.BaseDirectory;
            using (var scan = new Scan("EnvironmentVariables").With("wmi.json", Memory))
            {
                StartBesideTheProgram(scan, () =>
                {
                    // FileShare.None keeps Locked.dll locked for the whole start, so the program
                    // cannot open it.
                    using (File.Open(Path.Combine(program, "Locked.dll"), FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // The run must finish within a minute, so the program has to give up on
                        // the locked file after its retries.
                        Assert.True(Task.Run(() => scan.Start(program)).Wait(TimeSpan.FromMinutes(1)));
                    }
                });

                Assert.Equal(2, scan.Rows("select * from EnvironmentVariables").Count);
            }
        }

        [Fact]
        public void FatalErrorLeavesTheEncodedErrorInOutputLog()
        {
            using (var scan = new Scan())
            {
                // A text file in place of the database makes opening it fail as a fatal error.
                File.WriteAllText(scan.Database, "this is no database, but a text of some length to fill a page of SQLite's header");

                scan.Run();

                // The fatal error is written to output.log in the scan folder as JSON, with the
                // text in a Message property.
                Assert.Contains("\"Message\":\"SQLite Error 26: 'file is not a database'.\"", File.ReadAllText(Path.Combine(scan.Folder, "output.log")));
            }
        }
    }
}
