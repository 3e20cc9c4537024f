/*
 * Checks how the Applications scan turns uninstall keys from the machine and user hives into rows,
 * which keys it skips, and how it cleans names, dates and uninstall commands. Each test supplies a
 * registry export, runs the scan and compares query results joined with '|'.
 */
using System.Linq;
using Xunit;

namespace VelleLix.Tests
{
    public class ApplicationTests
    {
        /// <summary>Four uninstall entries: two programs (one a user's), a system component and an update of the first program.</summary>
        internal const string Uninstall = @"Windows Registry Editor Version 5.00

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1D2A6C3B-0001}]
; LastWriteTime=2024-03-05T10:00:00Z
'DisplayName'='Editor Pro 2.1.0 '
'Publisher'='Vendor Ltd'
'InstallDate'='20240305'
'UninstallString'='MsiExec.exe /I{1D2A6C3B-0001}'

[HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Driver]
'DisplayName'='Hidden Driver'
'SystemComponent'=dword:00000001

[HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\KB1234567]
'DisplayName'='Security Update for Editor Pro (KB1234567)'
'ParentKeyName'='{1D2A6C3B-0001}'
'InstallDate'='20240310'

[HKEY_USERS\S-1-5-21-7-1001\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Notes]
; LastWriteTime=2024-04-01T08:30:00Z
'DisplayName'='Notes'
'DisplayVersion'='3.4'
'Publisher'='Notes Inc'
'QuietUninstallString'='C:\\Users\\alice\\Notes App\\remove.exe /S'
'UninstallString'='C:\\u.exe'

[HKEY_USERS\S-1-5-18\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\System]
'DisplayName'='Of the system account'
";

        [Fact]
        public void ApplicationsAreReadFromTheUninstallKeysOfTheMachineAndItsProfiles()
        {
            using (var scan = new Scan("Applications").With("registry.reg", Uninstall))
            {
                // InstallDateTime comes from the ; LastWriteTime line. With TZ at UTC, the
                // expected times equal the Z stamps unshifted, such as 2024-03-05T10:00:00Z giving
                // 2024-03-05 10:00:00.
                scan.Environment["TZ"] = "UTC";
                scan.Run();

                // Only two rows are expected, because the SystemComponent entry, the update
                // carrying ParentKeyName and the S-1-5-18 profile entry yield none. The name loses
                // its trailing space, and its version 2.1.0 comes from the name since there is no
                // DisplayVersion. InstallDate 20240305 becomes midnight, and the MsiExec /I
                // command becomes a quiet /X removal. For Notes, the QuietUninstallString wins and
                // its spaced program path is quoted.
                Assert.Equal(new[]
                {
                    @"Editor Pro 2.1.0|2.1.0|Vendor Ltd|2024-03-05 00:00:00|2024-03-05 10:00:00|MsiExec.exe /qn /norestart /X{1D2A6C3B-0001}|HKEY_LOCAL_MACHINE|SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1D2A6C3B-0001}",
                    @"Notes|3.4|Notes Inc||2024-04-01 08:30:00|""C:\Users\alice\Notes App\remove.exe"" /S|HKEY_USERS|S-1-5-21-7-1001\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Notes"
                }, scan.Lines("select Name, Version, Publisher, InstallDate, InstallDateTime, Uninstall, RegistryHive, RegistryPath from Applications order by Name"));
            }
        }

        [Fact]
        public void ACommandLineWithoutExeKeepsItsProgramAndArgumentsApart()
        {
            // Appends a key whose command names no .exe. It is expected back exactly as written,
            // neither quoted nor split.
            using (var scan = new Scan("Applications").With("registry.reg", Uninstall + @"
[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tool]
'DisplayName'='Tool'
'UninstallString'='rundll32 tool.dll,Uninstall'
"))
            {
                scan.Run();

                Assert.Equal("rundll32 tool.dll,Uninstall", scan.Lines("select Uninstall from Applications where Name = 'Tool'").Single());
            }
        }
    }
}
