/*
 * Checks MemoryModules rows from the shared Memory description, with TotalWidth written as Width
 * and the declared unsigned WMI types stored as SQLite integers.
 */
using Xunit;

namespace VelleLix.Tests
{
    public class MemoryModuleTests
    {
        [Fact]
        public void MemoryModulesAreWrittenWithNumbers()
        {
            using (var scan = new Scan("MemoryModules").With("wmi.json", ProgramTests.Memory))
            {
                scan.Run();

                Assert.Equal(new[] { "Physical Memory 0|3200|64|A1|M|17179869184|DIMM 0", "Physical Memory 1|2666|72|B2|M|8589934592|DIMM 1" },
                    scan.Lines("select Tag, Speed, Width, SerialNumber, Model, Capacity, DeviceLocator from MemoryModules order by Tag"));
                // Distinct folds both modules into one line, which holds only if every row stores
                // all three columns as integers, including a Capacity of 17179869184, beyond 32
                // bits.
                Assert.Equal(new[] { "integer|integer|integer" }, scan.Lines("select distinct typeof(Speed), typeof(Width), typeof(Capacity) from MemoryModules"));
            }
        }
    }
}
