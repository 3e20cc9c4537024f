/*
 * Runs the scripts of PowerShell scanners and checks what the program stores from them. Object
 * properties go to PowerShellProperties, one value per row and property goes to PowerShellValues,
 * every stream goes to PowerShellOutput, and a failure goes to the scanner's Error. Add inserts
 * further scanners with their scripts before Run, and Values, Error and Output query the result
 * afterwards.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace VelleLix.Tests
{
    public class PowerShellScannerTests
    {
        /// <summary>A scan of scanner.sql's PowerShell row 18 'Uptime' (FileName Uptime.ps1, RowLimit 10) with its script in the scan folder.</summary>
        static Scan Uptime(string script) => Write(new Scan("PowerShell"), "Uptime.ps1", script);

        /// <summary>
        /// Returns the scan so a script file can be written as part of creating it.
        /// </summary>
        static Scan Write(Scan scan, string fileName, string script)
        {
            File.WriteAllText(Path.Combine(scan.Folder, fileName), script);
            return scan;
        }

        /// <summary>Adds a PowerShell scanner, and writes its script file when there is a script.</summary>
        static void Add(Scan scan, int scannerId, string name, string fileName, string script = null)
        {
            // Each PowerShell scanner needs a Scanners row of type PowerShell plus its
            // PowerShellScanners row under the same id. RowLimit 0 still lets every value through,
            // as the Words scanner with two values shows.
            scan.Execute("insert into Scanners (ScannerId, Type, Name) values (@0, 'PowerShell', @1)", scannerId, name);
            scan.Execute("insert into PowerShellScanners (ScannerId, Name, FileName, Parameters, RowLimit) values (@0, @1, @2, '', 0)", scannerId, name, fileName);
            // With no script, the caller writes the file itself under another name, as the file
            // name test does.
            if (script != null)
            {
                Write(scan, fileName, script);
            }
        }

        /// <summary>
        /// Ordering by PowerShellValueId keeps the order in which values were written; each line
        /// reads row number, property name and value.
        /// </summary>
        static string[] Values(Scan scan, int scannerId) => scan.Lines(
            "select v.PowerShellRowId, p.Name, v.Value from PowerShellValues v join PowerShellProperties p using (PowerShellPropertyId) " +
            "where v.ScannerId = " + scannerId + " order by v.PowerShellValueId");

        /// <summary>
        /// Single throws unless exactly one scanner row has this id.
        /// </summary>
        static string Error(Scan scan, int scannerId) => scan.Lines("select Error from Scanners where ScannerId = " + scannerId).Single();

        static string Output(Scan scan, int scannerId) => scan.Lines("select Output from PowerShellOutput where ScannerId = " + scannerId).Single();

        [Fact]
        public void ObjectsGiveARowEachWithAValuePerProperty()
        {
            using (var scan = Uptime("foreach ($i in 1..3) { [pscustomobject]@{ Number = $i; Text = (Write-Output \"item $i\") } }"))
            {
                scan.Run();

                // Property types are stored as full .NET type names.
                Assert.Equal(new[] { "Number|System.Int32", "Text|System.String" }, scan.Lines("select Name, Type from PowerShellProperties where ScannerId = 18"));
                Assert.Equal(new[] { "1|Number|1", "1|Text|item 1", "2|Number|2", "2|Text|item 2", "3|Number|3", "3|Text|item 3" }, Values(scan, 18));
                Assert.Equal("", Error(scan, 18));
            }
        }

        [Fact]
        public void PlainValuesGiveOneValueARowUpToTheRowLimit()
        {
            using (var scan = Uptime("param($Count) 1..$Count"))
            {
                // This update runs before Add, so only scanner 18 gets the parameter and limit.
                // With -Count 5 the script makes five numbers and RowLimit 3 keeps the first
                // three. Plain values get their type name as property name.
                scan.Execute("update PowerShellScanners set Parameters = '-Count 5', RowLimit = 3");
                Add(scan, 19, "Words", "Words.ps1", "'a', 'b'");

                scan.Run();

                Assert.Equal(new[] { "1|Int32|1", "2|Int32|2", "3|Int32|3" }, Values(scan, 18));
                Assert.Equal(new[] { "1|String|a", "2|String|b" }, Values(scan, 19));
            }
        }

        [Fact]
        public void ScriptPropertiesOfTheFirstObjectAreSelectedLaterOnesAndHandlesAreSkipped()
        {
            const string handle = "[Microsoft.Win32.SafeHandles.SafeWaitHandle]::new([IntPtr]::Zero, $false)";
            const string computed = "| Add-Member -PassThru ScriptProperty Computed { 'c' }";
            // Properties are taken from the first object only. Its handle-typed Wait is dropped,
            // and the second object's Computed script property is not among them, while scanner
            // 19's single object keeps its Computed value.
            using (var scan = Uptime("[pscustomobject]@{ Name = 'first'; Wait = " + handle + " }\n[pscustomobject]@{ Name = 'second' } " + computed))
            {
                Add(scan, 19, "Selected", "Selected.ps1", "[pscustomobject]@{ Name = 'first' } " + computed);

                scan.Run();

                Assert.Equal(new[] { "1|Name|first", "2|Name|second" }, Values(scan, 18));
                Assert.Equal(new[] { "1|Name|first", "1|Computed|c" }, Values(scan, 19));
            }
        }

        [Fact]
        public void EveryStreamGoesToPowerShellOutput()
        {
            // -Verbose and -Debug switch those streams on for their calls, and Write-Host output
            // arrives as INFORMATION.
            using (var scan = Uptime("Write-Warning 'careful'; Write-Verbose 'talking' -Verbose; Write-Debug 'tracing' -Debug; Write-Information 'noted'; Write-Host 'shown'; 'value'"))
            {
                scan.Run();

                var output = Output(scan, 18);
                foreach (var line in new[] { "WARNING: careful", "VERBOSE: talking", "DEBUG: tracing", "INFORMATION: noted", "INFORMATION: shown" })
                {
                    Assert.Contains(line, output);
                }
                Assert.Equal(new[] { "1|String|value" }, Values(scan, 18));
                Assert.Equal("", Error(scan, 18));
            }
        }

        [Fact]
        public void ErrorRecordFailsTheScannerWithItsMessageAndTheScannersAfterItStillRun()
        {
            using (var scan = Uptime("Write-Error 'disk is gone'"))
            {
                // Broken fails to parse and Thrown stops at throw. The scanners after each still
                // run, and Last ends without error.
                Add(scan, 19, "Broken", "Broken.ps1", "'fine'\n$total = (1 +\n}");
                Add(scan, 20, "Thrown", "Thrown.ps1", "'fine'\nthrow 'stopped'");
                Add(scan, 21, "Last", "Last.ps1", "'last'");

                scan.Run();

                Assert.Contains("disk is gone", Error(scan, 18));
                Assert.Contains("ERROR: disk is gone", Output(scan, 18));
                Assert.Contains("At line:2 char:14", Error(scan, 19));
                // In Error the line break between the message and its position appears as the two
                // characters \n, while Output keeps a real line break.
                Assert.Contains("Unexpected token '}' in expression or statement.\\n   At line:3 char:1", Error(scan, 19));
                Assert.Contains("Unexpected token '}' in expression or statement." + System.Environment.NewLine + "   At line:3 char:1", Output(scan, 19));
                Assert.Contains("stopped", Error(scan, 20));
                Assert.Contains("ERROR: stopped", Output(scan, 20));
                Assert.Equal("", Error(scan, 21));
                Assert.Equal(new[] { "1|String|last" }, Values(scan, 21));
            }
        }

        [Fact]
        public void ScriptFileIsTheFileOfFileNameElseTheNameWithPs1()
        {
            using (var scan = Uptime("'uptime'"))
            {
                // The folder part of FileName is not used. The scan folder's Uptime.ps1 runs, with
                // .ps1 added to the bare name.
                scan.Execute(@"update PowerShellScanners set FileName = 'C:\Scripts\Uptime'");
                // An empty FileName falls back to Name with ':' and the apostrophe made into '_',
                // so "Disk: C's" becomes "Disk_ C_s.ps1".
                Add(scan, 19, "Disk: C's", "");
                Write(scan, "Disk_ C_s.ps1", "'disk'");

                scan.Run();

                Assert.Equal(new[] { "1|String|uptime" }, Values(scan, 18));
                Assert.Equal(new[] { "1|String|disk" }, Values(scan, 19));
            }
        }
    }
}
