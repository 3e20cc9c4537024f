/*
 * Checks the WindowsFeatures scan. Optional features come from Win32_OptionalFeature instances.
 * Server features come from the output of the GetServerFeature method in the servermanager
 * namespace. A second test expects an empty optional-feature list to fail the scan, with the error
 * recorded on the scanner.
 */
using System.Linq;
using Xunit;

namespace VelleLix.Tests
{
    public class WindowsFeatureTests
    {
        [Fact]
        public void OptionalAndServerFeaturesAreWritten()
        {
            using (var scan = new Scan("WindowsFeatures").With("wmi.json", @"{ 'root\\cimv2': {
                'Win32_OptionalFeature': { 'keys': ['Name'], 'instances': [
                    { 'Name': 'TelnetClient', 'Caption': 'Telnet Client', 'InstallState': 1 }, { 'Name': 'SMB1Protocol', 'Caption': ' ', 'InstallState': 2 },
                    { 'Name': ' ', 'Caption': 'Nameless', 'InstallState': 1 } ] } },
              'root\\microsoft\\windows\\servermanager': { 'MSFT_ServerManagerTasks': { 'methods': { 'GetServerFeature': { 'cmdletOutput': [
                    { 'UniqueName': 'Web-Server', 'DisplayName': 'Web Server (IIS)', 'Type': 0, 'State': 1 },
                    { 'UniqueName': 'Web-Ftp-Server', 'DisplayName': '', 'Type': 2, 'State': 1 },
                    { 'UniqueName': 'Web-Asp', 'DisplayName': 'ASP', 'Type': 2, 'State': 3 },
                    { 'UniqueName': 'Web-Cgi', 'DisplayName': 'CGI', 'Type': 2, 'State': 9 } ] } } } } }"))
            {
                scan.Run();

                // The feature with a blank Name is dropped, and SMB1Protocol's blank Caption falls
                // back to its Name. InstallState 1 is written as 1, and 2 as 0.
                Assert.Equal(new[] { "TelnetClient|Telnet Client|1", "SMB1Protocol|SMB1Protocol|0" }, scan.Lines("select * from WindowsFeatures"));
                // Web-Server, the only Type 0 entry, is absent. The empty DisplayName falls back
                // to UniqueName. State 1, 3 and 9 become Installed, Install Pending and Unknown.
                Assert.Equal(new[] { "Web-Ftp-Server|Web-Ftp-Server|Installed", "Web-Asp|ASP|Install Pending", "Web-Cgi|CGI|Unknown" },
                    scan.Lines("select * from ServerFeatures"));
            }
        }

        [Fact]
        public void NoOptionalFeaturesFailsTheScan()
        {
            using (var scan = new Scan("WindowsFeatures").With("wmi.json", @"{ 'root\\cimv2': { 'Win32_OptionalFeature': { 'keys': ['Name'], 'instances': [] } } }"))
            {
                scan.Run();

                // No instances at all is treated as a failure of the scanner, not as zero
                // features.
                Assert.Contains("Failed to retrieve Windows Features from Win32_OptionalFeature", scan.Lines("select Error from Scanners").Single());
            }
        }
    }
}
