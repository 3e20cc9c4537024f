/*
 * Checks the UsersAndGroups scan: local users, local groups and their members, and the current
 * user. RunWithDave starts real processes in new sessions with setsid. Their process ids are
 * written into sessions.json, so the scan sees logon sessions whose processes are alive while it
 * runs. It then kills them. The later tests use it to check which logged-on user becomes
 * CurrentUser, and how a locked session is labelled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace VelleLix.Tests
{
    public class UsersAndGroupsTests
    {
        [Fact]
        public void UsersAndGroupsScanWritesLocalAccountsGroupMembersAndCurrentUser()
        {
            using (var scan = ComputerTests.Machine("UsersAndGroups"))
            {
                scan.Run();

                var name = Environment.MachineName;
                Assert.Equal(new[] { "Administrator|Built-in|True|S-1-5-21-9-500", "kiosk||False|S-1-5-21-9-1001" }, scan.Lines("select * from LocalUsers"));
                Assert.Equal(new[] { "Administrators|Admins|S-1-5-32-544", "Users|Users|S-1-5-32-545" }, scan.Lines("select * from LocalGroups"));
                // Members from the machine's own domain are expected under the machine name, with
                // 1 in the last column; the CONTOSO domain group gets 0.
                Assert.Equal(new[] { $"Administrators|{name}|Administrator|1", "Administrators|CONTOSO|Domain Admins|0", $"Users|{name}|kiosk|1" },
                    scan.Lines("select * from LocalGroupMembers order by GroupName, UserName"));
                var user = scan.Rows("select * from CurrentUser").Single();
                Assert.Equal(@"CONTOSO\alice", user["CurrentUser"]);
                // Without cached settings, the display-name lookup is expected to leave an error
                // rather than a null.
                Assert.NotNull(user["ADDisplayNameError"]);
            }
        }

        // Its own logon session, alive while it runs.
        static Process NewSession(string program = "sleep") => Process.Start(new ProcessStartInfo("setsid", program + " 30"));

        // Runs the scan while SYSTEM is the console's user, dave logged on interactively at 7:30 in a session of his own
        // (running daveProgram) and bob in another.
        static void RunWithDave(Scan scan, string sessions, string daveProgram = "sleep")
        {
            // Dave's process id doubles as his SessionId in sessions.json, so his session points
            // at a running process.
            using (var dave = NewSession(daveProgram))
            using (var bob = NewSession())
            {
                // The alice console user becomes SYSTEM. Text spliced before the existing '1002'
                // logon entry adds logon 1003: interactive type 2, started at 07:30. The '4000000'
                // in the sessions fixture becomes bob's process id. Dave's Active session entry,
                // linked to logon 1003, is inserted right after '['. The doubled braces are
                // literal braces in the interpolated string.
                scan.With("wmi.json", ComputerTests.Wmi.Replace(@"'UserName': 'CONTOSO\\alice'", @"'UserName': 'NT AUTHORITY\\SYSTEM'")
                        .Replace("'LogonId': '1002'", "'LogonId': '1003', 'LogonType': 2, 'StartTime': '20240501073000.000000+000' }, { 'LogonId': '1002'"))
                    .With("sessions.json", sessions.Replace("4000000", bob.Id.ToString())
                        .Replace("[", $"[ {{ 'SessionId': {dave.Id}, 'LogonId': 1003, 'UserName': 'dave', 'Domain': 'CONTOSO', 'State': 'Active', 'Sid': 'S-1-5-21-1-1003' }},"));
                scan.Run();
                // Disposing a Process does not end it, so both are killed after the scan instead
                // of sleeping out their 30 seconds.
                dave.Kill();
                bob.Kill();
            }
        }

        [Fact]
        public void CurrentUserIsTheFirstLoggedOnUserByPriorityNamedFromTheSettingsCache()
        {
            using (var scan = ComputerTests.Machine("UsersAndGroups"))
            {
                // Seeding the Settings cache with dave's names lets the AD fields be filled from
                // it, so the Error column is expected empty.
                scan.Execute(@"insert into Settings values ('CurrentUser', 'CONTOSO\dave'), ('ADFirstName', 'Dave'), ('ADLastName', 'Doe'), ('ADDisplayName', 'Dave Doe')");
                RunWithDave(scan, ComputerTests.Sessions);

                Assert.Equal(new[] { @"CONTOSO\dave|Dave|Doe|Dave Doe|" }, scan.Lines("select * from CurrentUser"));
            }
        }

        [Fact]
        public void ALockedSessionComesBeforeDisconnectedOnesAndIsNamedSo()
        {
            using (var scan = ComputerTests.Machine("UsersAndGroups"))
            {
                // A process named LogonUI in dave's session: Windows' lock screen.
                var logonUI = Path.Combine(scan.Folder, "LogonUI");
                // A copy of sleep named LogonUI gives dave's session a process with that name.
                File.Copy("/bin/sleep", logonUI);
                // The replacement runs before RunWithDave inserts dave, so only the fixture's
                // sessions become Disconnected, while dave stays Active but holds LogonUI.
                RunWithDave(scan, ComputerTests.Sessions.Replace("'Active'", "'Disconnected'"), logonUI);

                Assert.Equal(new[] { @"CONTOSO\dave (locked)" }, scan.Lines("select CurrentUser from CurrentUser"));
            }
        }
    }
}
