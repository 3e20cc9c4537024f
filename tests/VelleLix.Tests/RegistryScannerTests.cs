/*
 * Checks the Registry scanner against .reg descriptions of the machine. It covers include and
 * exclude patterns over key paths and value names, conversion of each value type into EntryType
 * and text, and RowLimit. It also covers entries shared between scanners and kept up to date
 * across runs. Entries builds the query that lists one scanner's linked entries through
 * RegistryScannerEntries.
 */
using Xunit;

namespace VelleLix.Tests
{
    public class RegistryScannerTests
    {
        /// <summary>
        /// SOFTWARE\Vendor\*\Version matches the Version values of Editor, Tools, Beta and Old one
        /// level down. It does not match the top key's value or the one under Editor\Plugins.
        /// </summary>
        const string Vendor = @"Windows Registry Editor Version 5.00

[HKEY_LOCAL_MACHINE\SOFTWARE\Vendor]
'Version'='top'

[HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Editor]
'Name'='Editor'
'Version'='2.1.0'

[HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Editor\Plugins]
'Version'='9'

[HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Tools]
'version'=dword:00000005

[HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Beta]
'Version'='0.9'

[HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Old]
'Version'='1.0'
";

        /// <summary>
        /// Sorting by PathName and then Name makes the lines independent of insertion order.
        /// </summary>
        static string Entries(int scannerId, string columns = "p.Hive, p.PathName, e.Name, e.EntryType, e.Value") =>
            "select " + columns + " from RegistryScannerEntries s join RegistryEntries e on e.RegistryEntryId = s.RegistryEntryId " +
            "join RegistryPaths p on p.RegistryPathId = e.RegistryPathId where s.ScannerId = " + scannerId + " order by p.PathName, e.Name";

        const string Data = @"Windows Registry Editor Version 5.00

[HKEY_LOCAL_MACHINE\SOFTWARE\Data]
@='Default text'
'Blob'=hex:01,ab,ff
'List'=hex(7):61,00,20,00,62,00,00,00,63,00,26,00,64,00,00,00,00,00
'Path'=hex(2):25,00,53,00,79,00,73,00,74,00,65,00,6d,00,44,00,72,00,69,00,76,00,65,00,25,00,\
  5c,00,78,00,00,00
'Big'=hex(b):00,e4,0b,54,02,00,00,00

[HKEY_LOCAL_MACHINE\SOFTWARE\Data\Sub]
'Hidden'='no'

[HKEY_LOCAL_MACHINE\SOFTWARE\Deep\A\B]
'Found'='yes'

[HKEY_LOCAL_MACHINE\SOFTWARE\Many]
'A'='1'
'B'='2'
'C'='3'
";

        [Fact]
        public void StarStaysInOneKeyDoubleStarGoesDeeperValuesAreConvertedAndRowLimitStops()
        {
            using (var scan = new Scan("Registry").With("registry.reg", Data))
            {
                scan.Environment["SystemDrive"] = "C:";
                // Patterns are separated by newlines. Data\* takes the values of Data but not of
                // Data\Sub. Deep\** reaches Deep\A\B and writes each key on the way with a
                // (default) row of EntryType -1 and no value.
                scan.Execute("update RegistryScanners set IncludePattern = @0", "SOFTWARE\\Data\\*\nSOFTWARE\\Deep\\**");
                // Scanner 19's RowLimit of 2 stops it after two of the three values under Many.
                scan.Execute("insert into Scanners (ScannerId, Type, Name) values (19, 'Registry', 'Many'); " +
                             "insert into RegistryScanners (ScannerId, Hive, IncludePattern, RowLimit) values (19, 'HKEY_LOCAL_MACHINE', @0, 2)", @"SOFTWARE\Many\*");

                scan.Run();

                // EntryType carries the registry type number (1 string, 2 expandable, 3 binary, 4
                // dword, 7 multi-string, 11 qword). Binary values become uppercase hex bytes
                // separated by spaces.
                Assert.Equal(new[]
                {
                    @"SOFTWARE\Data|(default)|1|Default text", @"SOFTWARE\Data|Big|11|10000000000", @"SOFTWARE\Data|Blob|3|01 AB FF",
                    @"SOFTWARE\Data|List|7|a+b&c%26d", @"SOFTWARE\Data|Path|2|C:\x", @"SOFTWARE\Deep|(default)|-1|", @"SOFTWARE\Deep\A|(default)|-1|",
                    @"SOFTWARE\Deep\A\B|Found|1|yes"
                }, scan.Lines(Entries(17, "p.PathName, e.Name, e.EntryType, e.Value")));
                Assert.Equal(2, scan.Rows(Entries(19)).Count);
            }
        }

        [Fact]
        public void MatchingValuesOfTheIncludePatternAreWrittenAndExcludedOnesLeftOut()
        {
            using (var scan = new Scan("Registry").With("registry.reg", Vendor))
            {
                // The exclude line Beta\* drops Beta's Version and the second line drops Old's.
                // That leaves Editor and Tools, where the lowercase 'version' still matches and
                // its dword is written as 5.
                scan.Execute("update RegistryScanners set IncludePattern = @0, ExcludePattern = @1", @"SOFTWARE\Vendor\*\Version", "SOFTWARE\\Vendor\\Beta\\*\nSOFTWARE\\Vendor\\Old\\Version");

                scan.Run();

                Assert.Equal(new[] { @"HKEY_LOCAL_MACHINE|SOFTWARE\Vendor\Editor|Version|1|2.1.0", @"HKEY_LOCAL_MACHINE|SOFTWARE\Vendor\Tools|version|4|5" },
                    scan.Lines(Entries(17)));
            }
        }

        [Fact]
        public void AValueFoundBeforeIsLinkedToEachScannerThatMatchesItAndUpdatedByTheNextScan()
        {
            using (var scan = new Scan("Registry").With("registry.reg", Vendor))
            {
                scan.Execute("update RegistryScanners set IncludePattern = @0", @"SOFTWARE\Vendor\*\Version");
                scan.Execute("insert into Scanners (ScannerId, Type, Name) values (19, 'Registry', 'Editor'); " +
                             "insert into RegistryScanners (ScannerId, Hive, IncludePattern, RowLimit) values (19, 'HKEY_LOCAL_MACHINE', @0, 10)", @"SOFTWARE\Vendor\Editor\*");

                scan.Run();
                // Rewriting registry.reg between runs changes only Editor's Version.
                scan.With("registry.reg", Vendor.Replace("2.1.0", "2.2.0"));
                scan.Run();

                // After two runs scanner 19 still lists each value once, with the version from the
                // second run.
                Assert.Equal(new[] { @"SOFTWARE\Vendor\Editor|Name|Editor", @"SOFTWARE\Vendor\Editor|Version|2.2.0" }, scan.Lines(Entries(19, "p.PathName, e.Name, e.Value")));
            }
        }
    }
}
