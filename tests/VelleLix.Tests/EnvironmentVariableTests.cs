/*
 * Checks that WMI environment variables from the shared Memory description become
 * EnvironmentVariables rows, with UserName and Name kept and the VariableValue property written as
 * Value.
 */
using Xunit;

namespace VelleLix.Tests
{
    public class EnvironmentVariableTests
    {
        [Fact]
        public void EnvironmentVariablesAreWrittenWithTheirUsers()
        {
            using (var scan = new Scan("EnvironmentVariables").With("wmi.json", ProgramTests.Memory))
            {
                scan.Run();

                Assert.Equal(new[] { @"<SYSTEM>|ComSpec|C:\Windows\system32\cmd.exe", @"PC\alice|TEMP|C:\Users\alice\Temp" },
                    scan.Lines("select UserName, Name, Value from EnvironmentVariables order by Name"));
            }
        }
    }
}
