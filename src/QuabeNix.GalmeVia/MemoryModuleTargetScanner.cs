/*
 * Creates the MemoryModules table, then inserts one row per Win32_PhysicalMemory WMI instance,
 * storing TotalWidth in the Width column and converting the numeric fields.
 */
using System.Data;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
namespace QuabeNix.GalmeVia
{
    [TargetScanner("MemoryModules", "Memory Modules")]
    internal sealed class MemoryModuleTargetScanner : TargetScanner
    {
        public override void Scan()
        {
            // Schema must run first because ScanMemory only inserts into the table.
            Schema();

            ScanMemory();
        }

        private static void ScanMemory()
        {
            foreach (DataRow item in Wmi.Query("select * from Win32_PhysicalMemory")) {
                // A connection is opened and disposed for every module rather than once for the
                // loop.
                using (SqliteConnection connection = DatabaseManager.Current.Connect()) {
                    // Capacity is a byte count read as a long, since an 8 GiB module (8589934592)
                    // exceeds the int range.
                    connection.Insert("MemoryModules", "Tag, Speed, Width, SerialNumber, Model, Capacity, DeviceLocator",
                                             item["Tag"].AsString(),
                                             item["Speed"].Reflect().AsInt(),
                                             item["TotalWidth"].Reflect().AsInt(),
                                             item["SerialNumber"].AsString(),
                                             item["Model"].AsString(),
                                             item["Capacity"].Reflect().AsLong(),
                                             item["DeviceLocator"].AsString()
                                             );
                }
            }
        }

        private static void Schema()
        {
            using (SqliteConnection connection = DatabaseManager.Current.Connect()) {
                connection.Schema.CreateTable("MemoryModules", null, new[]
                    {
                        "Tag",
                        "Speed",
                        "Width",
                        "SerialNumber",
                        "Model",
                        "Capacity",
                        "DeviceLocator"
                    });
            }
        }
    }
}
