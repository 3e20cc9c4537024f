using System.Linq;
using System.Text.RegularExpressions;

namespace QuabeNix.ActiveDirectory
{
    public static class ADPath
    {
        /// <summary>The DNS name of the domain a distinguished name lies in, from its DC parts: DC=contoso,DC=com → contoso.com.</summary>
        public static string GetDomainName(string distinguishedName) =>
            Regex.Split(distinguishedName.AsString(), @"(?<!\\),")
                .Select(item => item.Trim())
                .Where(item => item.StartsWithIgnoreCase("DC="))
                .Select(item => item.Substring(3))
                .JoinWith(".");
    }
}
