/*
 * Checks the Shares scan against WMI fixtures for shares, their security settings, SIDs and access
 * entries. Each access entry refers to its setting and trustee by WMI object path only. The scan
 * must therefore follow those paths back to a share name and an account. The test expects one
 * SharePermissions row per access entry.
 */
using Xunit;

namespace VelleLix.Tests
{
    public class ShareTests
    {
        [Fact]
        public void SharesAndTheirPermissionsAreWrittenWithTheTrusteeAccount()
        {
            // Prefix of an escaped WMI object path to a share's security setting; each access
            // entry appends the share name and a closing escaped quote.
            const string setting = @"\\\\%COMPUTERNAME%\\root\\cimv2:Win32_LogicalShareSecuritySetting.Name=\'";
            // Prefix of an escaped path to a Win32_SID; entries append the rest of the SID, so
            // 'S-1-' plus '1-0' points at Everyone.
            const string sid = @"\\\\%COMPUTERNAME%\\root\\cimv2:Win32_SID.SID=\'S-1-";
            using (var scan = new Scan("Shares").With("wmi.json", @"{ 'root\\cimv2': {
                'Win32_Share': { 'keys': ['Name'], 'instances': [
                    { 'Name': 'Data', 'Description': 'Team data', 'Path': 'D:\\Data' }, { 'Name': 'Public', 'Description': '', 'Path': 'D:\\Public' } ] },
                'Win32_LogicalShareSecuritySetting': { 'keys': ['Name'], 'instances': [ { 'Name': 'Data' }, { 'Name': 'Public' } ] },
                'Win32_SID': { 'keys': ['SID'], 'instances': [
                    { 'SID': 'S-1-1-0', 'AccountName': 'Everyone', 'ReferencedDomainName': '' },
                    { 'SID': 'S-1-5-21-1-1001', 'AccountName': 'alice', 'ReferencedDomainName': 'CONTOSO' } ] },
                'Win32_LogicalShareAccess': { 'keys': ['SecuritySetting', 'Trustee'], 'instances': [
                    { 'SecuritySetting': '" + setting + @"Data\'', 'Trustee': '" + sid + @"5-21-1-1001\'', 'AccessMask': 2032127, 'Type': 0 },
                    { 'SecuritySetting': '" + setting + @"Data\'', 'Trustee': '" + sid + @"1-0\'', 'AccessMask': 1245631, 'Type': 1 },
                    { 'SecuritySetting': '" + setting + @"Public\'', 'Trustee': '" + sid + @"1-0\'', 'AccessMask': 1179817, 'Type': 0 } ] } } }"))
            {
                scan.Run();

                // Public's empty Description stays empty rather than being dropped or filled.
                Assert.Equal(new[] { @"Data|Team data|D:\Data", @"Public||D:\Public" }, scan.Lines("select ShareName, Description, Path from Shares"));
                // The trustee resolves to domain and account name, with an empty domain for
                // Everyone. The fourth column is 1 for entries of Type 0 and 0 for the Type 1
                // entry. The remaining columns come from each AccessMask.
                Assert.Equal(new[] { "Data|CONTOSO|alice|1|1|1|1", "Data||Everyone|0|1|1|0", "Public||Everyone|1|1|0|0" },
                    scan.Lines("select * from SharePermissions"));
            }
        }
    }
}
