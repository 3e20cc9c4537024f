/*
 * Checks that the HotFixes table merges WMI quick fix entries with the MSI patches of installed
 * products found in the registry. Each patch row also gets its product's name, version and
 * publisher.
 */
using Xunit;

namespace VelleLix.Tests
{
    public class HotFixTests
    {
        /// <summary>
        /// The second entry's HotFixID is not a KB number, so its row is named by
        /// ServicePackInEffect instead. Its InstalledOn uses a different form from the first
        /// entry's, and both come out as times.
        /// </summary>
        const string QuickFixes = @"{ 'root\\cimv2': { 'Win32_QuickFixEngineering': { 'keys': ['HotFixID'], 'instances': [
            { 'HotFixID': 'KB5034441', 'Caption': 'http://support.microsoft.com/?kbid=5034441', 'Description': 'Security Update',
              'InstalledBy': 'NT AUTHORITY\\SYSTEM', 'InstalledOn': '1/9/2024', 'ServicePackInEffect': '' },
            { 'HotFixID': 'File 1', 'Caption': 'https://example.com/sp1', 'Description': 'Service Pack',
              'InstalledBy': '', 'InstalledOn': '01da2d1011ab0c00', 'ServicePackInEffect': 'SP1' } ] } } }";

        /// <summary>The MSI patches of a product: KB1234567 (also an uninstall entry), KB7654321, and one superseded.</summary>
        const string Patches = @"
[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\B3C6A2D1\InstallProperties]
'DisplayName'='Editor Pro'
'DisplayVersion'='2.1.0'
'Publisher'='Vendor Ltd'

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\B3C6A2D1\Patches\P1]
'State'=dword:00000001
'DisplayName'='Hotfix for Editor Pro (KB1234567)'
'MoreInfoURL'='https://vendor.example/kb1234567'
'Installed'='20240311'

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\B3C6A2D1\Patches\P2]
'State'=dword:00000001
'DisplayName'='Hotfix for Editor Pro (KB7654321)'
'Installed'='20240402'

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\B3C6A2D1\Patches\P3]
'State'=dword:00000002
'DisplayName'='Hotfix for Editor Pro (KB1111111)'
";

        [Fact]
        public void HotFixesComeFromQuickFixesUpdateEntriesAndAppliedPatches()
        {
            // The patch with State 2 yields no row. The patch that is also an uninstall entry
            // yields a single row, under the uninstall entry's name.
            using (var scan = new Scan("HotFixes").With("wmi.json", QuickFixes).With("registry.reg", ApplicationTests.Uninstall + Patches))
            {
                // TZ is fixed to UTC so the expected install times do not depend on the zone of
                // the machine running the test.
                scan.Environment["TZ"] = "UTC";
                scan.Run();

                // Rows sort by Name in binary order, so "SP1" comes before "Security Update…"
                // because uppercase P sorts before lowercase e. The first quick fix's Caption link
                // is rewritten into a different help link form.
                Assert.Equal(new[]
                {
                    "Hotfix for Editor Pro (KB7654321)||||2024-04-02 00:00:00|Editor Pro|2.1.0|Vendor Ltd",
                    "KB5034441|https://support.microsoft.com/help/5034441|Security Update|NT AUTHORITY\\SYSTEM|2024-01-09 00:00:00|||",
                    "SP1|https://example.com/sp1|Service Pack||2023-12-12 15:30:00|||",
                    "Security Update for Editor Pro (KB1234567)|https://vendor.example/kb1234567|||2024-03-10 00:00:00|{1D2A6C3B-0001}||"
                }, scan.Lines("select Name, HelpLink, Description, InstalledBy, InstalledOn, Program, Version, Publisher from HotFixes order by Name"));
            }
        }
    }
}
