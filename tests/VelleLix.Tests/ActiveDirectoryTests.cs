/*
 * Runs the ActiveDirectory scan through the Scan harness, feeding it a WMI fixture (wmi.json) and,
 * where needed, a directory fixture (directory.json), then checks the rows it writes to
 * ActiveDirectory, ActiveDirectoryWMIStatus and ActiveDirectoryScanError. The expected values use
 * Environment.MachineName wherever the fixtures say %COMPUTERNAME%, so the harness must put the
 * real machine name in its place. Some tests change the Settings table with Execute before Run, so
 * they see how the LDAP mode and ports steer the scan. The last tests call LDAPService and ADPath
 * directly, with no scan.
 */
using System;
using System.Linq;
using QuabeNix.ActiveDirectory;
using Xunit;

namespace VelleLix.Tests
{
    public class ActiveDirectoryTests
    {
        // The domain holds a user named like this computer before the computer itself: (objectCategory=computer) must pass it by.
        internal const string Directory = @"{ 'contoso.com': { 'NetBiosName': 'CONTOSO', 'Objects': {
            'CN=%COMPUTERNAME%,CN=Users,DC=contoso,DC=com': { 'objectCategory': 'CN=Person,CN=Schema,CN=Configuration,DC=contoso,DC=com', 'cn': '%COMPUTERNAME%' },
            'CN=%COMPUTERNAME%,OU=Workstations,DC=contoso,DC=com': { 'objectCategory': 'CN=Computer,CN=Schema,CN=Configuration,DC=contoso,DC=com',
                'objectClass': ['top', 'computer'], 'cn': '%COMPUTERNAME%', 'name': '%COMPUTERNAME%', 'operatingSystem': 'Windows 11 Pro',
                'objectGUID': '0b5a2e6c-3f1d-4c2a-9e8b-7d6f5a4b3c2d', 'memberOf': ['CN=Staff,OU=Groups,DC=contoso,DC=com'] },
            'CN=Staff,OU=Groups,DC=contoso,DC=com': { 'objectClass': ['top', 'group'], 'name': 'Staff', 'objectGUID': '1c6b3f7d-4a2e-4d3b-8f9c-8e7a6b5c4d3e' },
            'CN=Alice Smith,CN=Users,DC=contoso,DC=com': { 'objectClass': ['top', 'person', 'user'], 'sAMAccountName': 'alice',
                'givenName': 'Alice', 'sn': 'Smith', 'displayName': 'Alice Smith' } } } }";

        /// <summary>
        /// WMI reports the computer in the domain contoso.com, and ds_computer is empty, so
        /// everything the scan gets about the computer must come from the directory fixture.
        /// </summary>
        internal const string Joined = @"{ 'root\\cimv2': { 'Win32_ComputerSystem': { 'keys': ['Name'], 'instances': [
            { 'Name': '%COMPUTERNAME%', 'Domain': 'contoso.com', 'PartOfDomain': true, 'UserName': 'CONTOSO\\alice' } ] } },
            'root\\directory\\LDAP': { 'ds_computer': { 'keys': ['ADSIPath'], 'instances': [] } } }";

        /// <summary>
        /// The computer is in a workgroup, but ds_computer still holds an LDAP object for it, with
        /// DS_-prefixed attributes and no objectGUID or operatingSystem.
        /// </summary>
        const string NotJoined = @"{ 'root\\cimv2': { 'Win32_ComputerSystem': { 'keys': ['Name'], 'instances': [
            { 'Name': '%COMPUTERNAME%', 'Domain': 'WORKGROUP', 'PartOfDomain': false } ] } },
            'root\\directory\\LDAP': { 'ds_computer': { 'keys': ['ADSIPath'], 'instances': [
            { 'ADSIPath': 'LDAP://CN=%COMPUTERNAME%,OU=Workstations,DC=contoso,DC=com', 'DS_cn': '%COMPUTERNAME%', 'DS_name': '%COMPUTERNAME%',
              'DS_distinguishedName': 'CN=%COMPUTERNAME%,OU=Workstations,DC=contoso,DC=com', 'DS_objectClass': ['top', 'computer'] } ] } } }";

        /// <summary>
        /// This is the distinguished name of the directory object whose category is Computer, not
        /// the same-named Person object under CN=Users.
        /// </summary>
        static string ComputerName => "CN=" + Environment.MachineName + ",OU=Workstations,DC=contoso,DC=com";

        [Fact]
        public void JoinedComputerGivesItsDirectoryAttributesButNoGroupsUnderLicenceModeNone()
        {
            using (var scan = new Scan("ActiveDirectory").With("wmi.json", Joined).With("directory.json", Directory))
            {
                scan.Run();

                // objectClass has several values, and they come back as one value joined with
                // Environment.NewLine; LogonServer is expected with an empty value.
                Assert.Equal(new[]
                {
                    "distinguishedName|" + ComputerName, "objectGUID|0b5a2e6c-3f1d-4c2a-9e8b-7d6f5a4b3c2d", "name|" + Environment.MachineName,
                    "operatingSystem|Windows 11 Pro", "objectClass|top" + Environment.NewLine + "computer", "LogonServer|"
                }, scan.Lines("select Name, Value from ActiveDirectory"));
                Assert.Equal(new[] { "1" }, scan.Lines("select Success from ActiveDirectoryWMIStatus"));
                Assert.Empty(scan.Rows("select * from ActiveDirectoryScanError"));
                // No ADComputerGroups table is created at all, and the Staff group named in
                // memberOf never reaches the log.
                Assert.Empty(scan.Rows("select * from sqlite_master where name = 'ADComputerGroups'"));
                Assert.DoesNotContain("CN=Staff", scan.Log);
            }
        }

        [Fact]
        public void ComputerMissingFromItsDomainGivesNoSuccess()
        {
            // The text replaced occurs only in the Computer object, because the Person object's cn
            // is followed by " }" and not by ", 'name'", so only the computer's cn becomes
            // PC-OTHER.
            using (var scan = new Scan("ActiveDirectory").With("wmi.json", Joined).With("directory.json", Directory.Replace("'cn': '%COMPUTERNAME%', 'name'", "'cn': 'PC-OTHER', 'name'")))
            {
                scan.Run();

                // The scan records a failure as Success 0 rather than as a scan error, and it
                // writes no attribute rows.
                Assert.Equal(new[] { "0" }, scan.Lines("select Success from ActiveDirectoryWMIStatus"));
                Assert.Empty(scan.Rows("select * from ActiveDirectory"));
            }
        }

        [Fact]
        public void ComputerNotJoinedIsFoundByWmiOnlyWhenTheModeAllowsUncontrolledConnections()
        {
            // This scan has no directory fixture and the default settings, so the rows can only
            // come from the ds_computer instance in WMI; that is why objectGUID and
            // operatingSystem are missing from the expected list.
            using (var scan = new Scan("ActiveDirectory").With("wmi.json", NotJoined))
            {
                scan.Run();

                Assert.Equal(new[] { "distinguishedName|" + ComputerName, "name|" + Environment.MachineName, "objectClass|top" + Environment.NewLine + "computer", "LogonServer|" },
                    scan.Lines("select Name, Value from ActiveDirectory"));
                Assert.Equal(new[] { "1" }, scan.Lines("select Success from ActiveDirectoryWMIStatus"));
            }
            using (var scan = new Scan("ActiveDirectory").With("wmi.json", NotJoined))
            {
                // With the mode set to LDAPS the same machine gives a scan error and no
                // ActiveDirectoryWMIStatus row, so the WMI lookup is never tried.
                scan.Execute("update Settings set Value = 'LDAPS' where Name = 'Mode'");

                scan.Run();

                Assert.Contains("Could not determine the domain this computer is joined to.", scan.Lines("select Error from ActiveDirectoryScanError").Single());
                Assert.Empty(scan.Rows("select * from ActiveDirectoryWMIStatus"));
            }
        }

        [Fact]
        public void MissingOrInvalidLdapSettingsGiveTheirMessageAsTheScanError()
        {
            // Each pair is a change to Settings and the message expected after the common prefix;
            // a DefaultPortLDAPS of 0 counts as invalid, just as a missing Mode row does.
            foreach (var (change, message) in new[]
            {
                ("delete from Settings where Name = 'Mode'", "Failed to read LDAP mode from database."),
                ("update Settings set Value = '0' where Name = 'DefaultPortLDAPS'", "Failed to read LDAP port settings from database.")
            })
            {
                using (var scan = new Scan("ActiveDirectory").With("wmi.json", Joined).With("directory.json", Directory))
                {
                    scan.Execute(change);

                    scan.Run();

                    Assert.Contains("Failed to read LDAP configuration from the scan database: " + message, scan.Lines("select Error from ActiveDirectoryScanError").Single());
                }
            }
        }

        [Fact]
        public void LdapPathsTakeThePortOfTheModeOrTheCustomOneAndSslForLdaps()
        {
            foreach (var (mode, custom, path, ssl) in new[]
            {
                (LDAPMode.LDAP, false, "LDAP://contoso.com:3890/RootDSE", false),
                (LDAPMode.LDAPS, false, "LDAP://contoso.com:6360/RootDSE", true),
                (LDAPMode.LDAPS, true, "LDAP://contoso.com:3269/RootDSE", true)
            })
            {
                var service = new LDAPService(new Settings(mode, custom), QuabeNix.Diagnostics.Log.Current, "contoso.com", null, null);

                using (var entry = service.GetDirectoryEntry("RootDSE"))
                {
                    Assert.Equal(path, entry.Path);
                    // AuthenticationType is a flags enum, so with SSL its text lists both flags,
                    // comma-separated.
                    Assert.Equal(ssl ? "Secure, SecureSocketsLayer" : "Secure", entry.AuthenticationType.ToString());
                }
            }
        }

        [Fact]
        public void DomainNameOfADistinguishedNameIsItsDcParts()
        {
            Assert.Equal("contoso.com", ADPath.GetDomainName("DC=contoso,DC=com"));
            // The escaped comma keeps "Ops\,DC=lab" inside the CN, so lab is not a domain part,
            // while the lowercase dc=eu still counts, which gives eu.contoso.com.
            Assert.Equal("eu.contoso.com", ADPath.GetDomainName(@"CN=Ops\,DC=lab,OU=Sales,dc=eu,DC=contoso,DC=com"));
            // A name without any DC parts gives an empty string, not null.
            Assert.Equal("", ADPath.GetDomainName("CN=PC1,CN=Computers"));
        }

        /// <summary>
        /// The ports are fixed, unusual numbers so that the expected path shows which one
        /// LDAPService picked.
        /// </summary>
        sealed class Settings : IReadOnlyLDAPConfigurationSettings
        {
            public Settings(LDAPMode mode, bool useCustomPort)
            {
                Mode = mode;
                UseCustomPort = useCustomPort;
            }

            public LDAPMode Mode { get; }
            public bool UseCustomPort { get; }
            public int CustomPort => 3269;
            public int DefaultPortLDAP => 3890;
            public int DefaultPortLDAPS => 6360;
        }
    }
}
