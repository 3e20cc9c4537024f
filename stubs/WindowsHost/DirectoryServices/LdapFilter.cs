// Stand-in for the directory server's evaluation of LDAP search filters (RFC 4515): &, | and !, equality with *
// wildcards, presence (attr=*), and \XX escapes in values; comparisons ignore case, and objectCategory=name matches
// the category's distinguished name by its first part, as Active Directory does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WindowsHost
{
    internal static class LdapFilter
    {
        public static Func<DirectoryObject, bool> Parse(string filter)
        {
            var at = 0;
            return Parse(filter, ref at);
        }

        /// <summary>A value written so that a filter takes it as it is: every byte of its UTF-8 escaped.</summary>
        public static string Escape(string value) => string.Concat(Encoding.UTF8.GetBytes(value).Select(item => "\\" + item.ToString("x2")));

        static Func<DirectoryObject, bool> Parse(string text, ref int at)
        {
            var kind = text[++at];
            if (kind == '&' || kind == '|' || kind == '!')
            {
                at++;
                var parts = new List<Func<DirectoryObject, bool>>();
                while (text[at] == '(')
                {
                    parts.Add(Parse(text, ref at));
                }
                at++;
                return kind == '&' ? item => parts.All(part => part(item))
                    : kind == '|' ? item => parts.Any(part => part(item))
                    : item => !parts.Single()(item);
            }
            var end = text.IndexOf(')', at);
            var assertion = text.Substring(at, end - at);
            at = end + 1;
            var name = assertion.Substring(0, assertion.IndexOf('='));
            var value = assertion.Substring(name.Length + 1);
            if (value == "*")
            {
                return item => item.Values(name).Length > 0;
            }
            var pattern = new Regex("^" + string.Join(".*", value.Split('*').Select(part => Regex.Escape(Unescape(part)))) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var category = name.Equals("objectCategory", StringComparison.OrdinalIgnoreCase);
            return item => item.Values(name).Select(found => Convert.ToString(found, CultureInfo.InvariantCulture))
                .Any(found => pattern.IsMatch(found) || category && pattern.IsMatch(found.Split(',')[0].Split('=').Last()));
        }

        static string Unescape(string value)
        {
            var bytes = new List<byte>();
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\')
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(value.Substring(i, 1)));
                }
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
