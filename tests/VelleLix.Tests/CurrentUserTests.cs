/*
 * Checks the CurrentUser row of the UsersAndGroups scan twice: once with a directory file that
 * resolves the logged-on account, and once without one.
 */
using System;
using System.Linq;
using Xunit;

namespace VelleLix.Tests
{
    public class CurrentUserTests
    {
        [Fact]
        public void CurrentUserGetsTheNamesFromTheDirectoryOrTheLookupError()
        {
            using (var scan = ComputerTests.Machine("UsersAndGroups").With("directory.json", ActiveDirectoryTests.Directory))
            {
                scan.Run();

                // The names resolve, so the trailing ADDisplayNameError column is empty.
                Assert.Equal(new[] { @"CONTOSO\alice|Alice|Smith|Alice Smith|" }, scan.Lines("select CurrentUser, ADFirstName, ADLastName, ADDisplayName, ADDisplayNameError from CurrentUser"));
            }
            using (var scan = ComputerTests.Machine("UsersAndGroups"))
            {
                scan.Run();

                var row = scan.Rows("select * from CurrentUser").Single();
                Assert.Equal(@"CONTOSO\alice", row["CurrentUser"]);
                Assert.Equal("", row["ADDisplayName"]);
                // The verbatim literal keeps both backslashes, so the error is expected to show
                // the account with a doubled backslash.
                Assert.Contains(@"Failed to get display name for CONTOSO\\alice on " + Environment.MachineName, (string)row["ADDisplayNameError"]);
            }
        }
    }
}
