/*
 * Checks the Services scan, which reads service fixtures from services.json and descriptions from
 * WMI instances keyed by Name, against the rows it writes. Each expected string is one row, with
 * its selected columns joined by '|'. The first test covers how start type, delay, triggers and
 * status are rendered. The second covers services that cannot be opened or whose configuration
 * cannot be read, and what reaches the Error columns.
 */
using System;
using System.Linq;
using Xunit;

namespace VelleLix.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Only Spooler and WinRM have WMI descriptions, so Fax is expected with an empty
        /// Description.
        /// </summary>
        const string Descriptions = @"{ 'root\\cimv2': { 'Win32_Service': { 'keys': ['Name'], 'instances': [
            { 'Name': 'Spooler', 'Description': 'Loads files to memory for later printing' },
            { 'Name': 'WinRM', 'Description': 'Windows Remote Management' } ] } } }";

        [Fact]
        public void ServicesAreWrittenWithAccountStartModePathDescriptionAndState()
        {
            // DelayedAutoStart, Triggers and CanPauseAndContinue appear only on some entries, so
            // the other entries exercise their absent defaults.
            using (var scan = new Scan("Services").With("wmi.json", Descriptions).With("services.json", @"[
                { 'Name': 'Spooler', 'DisplayName': 'Print Spooler', 'Status': 'Running', 'StartType': 'Automatic', 'DelayedAutoStart': true,
                  'BinaryPath': 'C:\\Windows\\System32\\spoolsv.exe', 'Account': 'LocalSystem', 'CanPauseAndContinue': true },
                { 'Name': 'WinRM', 'DisplayName': 'Windows Remote Management', 'Status': 'StartPending', 'StartType': 'Manual', 'Triggers': 1,
                  'BinaryPath': 'C:\\Windows\\System32\\svchost.exe -k NetworkService', 'Account': '.\\svc-winrm' },
                { 'Name': 'Fax', 'DisplayName': 'Fax', 'Status': 'Stopped', 'StartType': 'Disabled', 'BinaryPath': 'C:\\Windows\\system32\\fxssvc.exe',
                  'Account': 'NT AUTHORITY\\NetworkService' } ]"))
            {
                scan.Run();

                // Rows are ordered by Name. The '.\' account prefix is expected to become the
                // machine name. The Automatic type plus a delay gives 'Auto (Delayed Start)', and
                // Manual with one trigger gives 'Manual (Trigger Start)'. StartPending is split
                // into 'Start Pending', and CanPauseAndContinue true gives AcceptPause 1.
                Assert.Equal(new[]
                {
                    @"Fax|Fax|NT AUTHORITY\NetworkService|Disabled|C:\Windows\system32\fxssvc.exe||0|Stopped|",
                    @"Spooler|Print Spooler|LocalSystem|Auto (Delayed Start)|C:\Windows\System32\spoolsv.exe|Loads files to memory for later printing|1|Running|",
                    $@"WinRM|Windows Remote Management|{Environment.MachineName}\svc-winrm|Manual (Trigger Start)|C:\Windows\System32\svchost.exe -k NetworkService|Windows Remote Management|0|Start Pending|"
                }, scan.Lines("select Name, Title, Account, StartMode, PathName, Description, AcceptPause, State, Error from Services order by Name"));
            }
        }

        [Fact]
        public void StartModesLargeAndUnreadableConfigurationsAndServicesThatCannotBeOpened()
        {
            // A 3000-character driver path checks that a long PathName is written whole rather
            // than cut.
            var path = "C:/Drivers/" + new string('x', 3000) + ".sys";
            using (var scan = new Scan("Services").With("services.json", @"[
                { 'Name': 'Gone', 'Status': 'Stopped', 'OpenError': 1060 }, { 'Name': 'Locked', 'Status': 'Running', 'OpenError': 5 },
                { 'Name': 'Disk', 'Status': 'Running', 'StartType': 'Boot', 'BinaryPath': '" + path + @"' },
                { 'Name': 'Kbd', 'Status': 'Running', 'StartType': 'System' }, { 'Name': 'Auto', 'Status': 'Running', 'StartType': 'Automatic' },
                { 'Name': 'Demand', 'Status': 'Paused', 'StartType': 'Manual' }, { 'Name': 'Broken', 'Status': 'Stopped', 'ConfigError': 2 },
                { 'Name': 'Odd', 'Status': 'Running', 'OpenError': 6 }, { 'Name': 'After', 'Status': 'Running' } ]"))
            {
                scan.Run();

                // The expected rows omit Gone, Locked, Odd and After, and keep the fixture order.
                // Broken, whose configuration query fails, still gets a row, with an empty
                // StartMode and PathName.
                Assert.Equal(new[] { "Disk|Boot|" + path, "Kbd|System|", "Auto|Auto|", "Demand|Manual|", "Broken||" },
                    scan.Lines("select Name, StartMode, PathName from Services"));
                Assert.Equal("Paused", scan.Lines("select State from Services where Name = 'Demand'").Single());
                // The config failure lands in the row's own Error column and names both the
                // failing call and the service.
                var error = scan.Lines("select Error from Services where Name = 'Broken'").Single();
                Assert.Contains("QueryServiceConfig", error);
                Assert.Contains("\"Service\":\"Broken\"", error);
                // Odd's open failure is expected as the scanner's single error, naming
                // OpenService.
                Assert.Contains("OpenService", scan.Lines("select Error from Scanners").Single());
            }
        }
    }
}
