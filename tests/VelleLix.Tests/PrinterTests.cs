/*
 * Checks that WMI printers become Printers rows. IsLocal and IsShared are derived from Attributes,
 * and DriverVersion is read from the registry key of the printer's driver under its print
 * environment.
 */
using Xunit;

namespace VelleLix.Tests
{
    public class PrinterTests
    {
        /// <summary>
        /// The verbatim quadruple backslashes become JSON escapes for \\srv\Plotter, the name that
        /// appears in the expected row.
        /// </summary>
        const string Printers = @"{ 'root\\cimv2': { 'Win32_Printer': { 'keys': ['DeviceID'], 'instances': [
            { 'DeviceID': 'Office Laser', 'Name': 'Office Laser', 'Comment': '2nd floor', 'Attributes': 72, 'Location': 'Room 201', 'PortName': 'IP_10.0.0.5',
              'DriverName': 'HP Universal Printing PCL 6', 'Description': '', 'ShareName': 'Laser' },
            { 'DeviceID': '\\\\srv\\Plotter', 'Name': '\\\\srv\\Plotter', 'Attributes': 16, 'Location': '', 'PortName': 'srv',
              'DriverName': 'Plotter Driver', 'Description': 'Plotter', 'ShareName': '' } ] } } }";

        const string Drivers = @"Windows Registry Editor Version 5.00

[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3\HP Universal Printing PCL 6]
'DriverVersion'=hex:06,00,03,00,80,25,00,40

[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Drivers\Version-3\Plotter Driver]
'DriverVersion'=hex:00,00,00,00,00,00,00,00
";

        [Fact]
        public void PrintersAreWrittenWithTheirFlagsAndDriverVersions()
        {
            using (var scan = new Scan("Printers").With("wmi.json", Printers).With("registry.reg", Drivers))
            {
                scan.Run();

                // Attributes 72 gives IsLocal 1 and IsShared 1, while 16 gives 0 for both.
                // Ordering by IsLocal desc puts the local printer first, and the Plotter row has
                // no driver version.
                Assert.Equal(new[]
                {
                    @"Office Laser|Office Laser|2nd floor|1|Room 201|IP_10.0.0.5|HP Universal Printing PCL 6||1|Laser|6.3.9600.16384",
                    @"\\srv\Plotter|\\srv\Plotter||0||srv|Plotter Driver|Plotter|0||"
                }, scan.Lines("select DeviceId, Name, Comment, IsLocal, Location, PortName, DriverName, Description, IsShared, ShareName, DriverVersion from Printers order by IsLocal desc"));
            }
        }
    }
}
