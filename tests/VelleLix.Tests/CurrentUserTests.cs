using System;
using System.Linq;
using Xunit;

namespace VelleLix.Tests
{
    public class CurrentUserTests
    {
        const string Sessions = @"[ { 'SessionId': %SESSIONID%, 'LogonId': 1001, 'UserName': 'alice', 'Domain': 'CONTOSO', 'State': 'Active', 'Sid': 'S-1-5-21-1-2-3-1001' } ]";

        const string Machine = @"{ 'root\\cimv2': {
            'Win32_ComputerSystem': { 'keys': ['Name'], 'instances': [ { 'Name': '%COMPUTERNAME%', 'Domain': 'contoso.com', 'PartOfDomain': true, 'UserName': 'CONTOSO\\alice' } ] },
            'Win32_LogonSession': { 'keys': ['LogonId'], 'types': { 'StartTime': 'datetime' }, 'instances': [ { 'LogonId': '1001', 'LogonType': 2, 'StartTime': '20240501080000.000000+000' } ] },
            'Win32_UserAccount': { 'keys': ['Domain', 'Name'], 'instances': [] },
            'Win32_Group': { 'keys': ['Domain', 'Name'], 'instances': [] } } }";

        [Fact]
        public void CurrentUserGetsTheNamesFromTheDirectoryOrTheLookupError()
        {
            using (var scan = new Scan("UsersAndGroups").With("sessions.json", Sessions).With("wmi.json", Machine).With("directory.json", ActiveDirectoryTests.Directory))
            {
                scan.Run();

                Assert.Equal(new[] { @"CONTOSO\alice|Alice|Smith|Alice Smith|" }, scan.Lines("select CurrentUser, ADFirstName, ADLastName, ADDisplayName, ADDisplayNameError from CurrentUser"));
            }
            using (var scan = new Scan("UsersAndGroups").With("sessions.json", Sessions).With("wmi.json", Machine))
            {
                scan.Run();

                var row = scan.Rows("select * from CurrentUser").Single();
                Assert.Equal(@"CONTOSO\alice", row["CurrentUser"]);
                Assert.Equal("", row["ADDisplayName"]);
                Assert.Contains(@"Failed to get display name for CONTOSO\\alice on " + Environment.MachineName, (string)row["ADDisplayNameError"]);
            }
        }
    }
}
