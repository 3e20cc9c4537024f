// Stand-in for the Active Directory domains the Windows host reaches: the domains of directory.json in the machine
// folder, as { "contoso.com": { "NetBiosName": "CONTOSO", "DomainControllers": ["dc1.contoso.com"],
// "Ports": { "LDAP": 389, "LDAPS": 636 }, "Objects": { "CN=PC1,CN=Computers,DC=contoso,DC=com": { "cn": "PC1", ... } } } }.
// A domain's naming context is the DC= form of its DNS name, and its domain controllers listen on Ports (389 and 636
// when not given); an object's key is its distinguishedName.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WindowsHost
{
    internal sealed class DirectoryDomain
    {
        readonly JsonObject _node;

        DirectoryDomain(string dnsName, JsonObject node)
        {
            _node = node;
            NamingContext = "DC=" + string.Join(",DC=", dnsName.Split('.'));
        }

        public string NamingContext { get; }

        /// <summary>The domain a server name reaches: its DNS or NetBIOS name or one of its domain controllers; null when none.</summary>
        public static DirectoryDomain Find(string server) =>
            (Host.Json("directory.json") as JsonObject ?? new JsonObject())
                .Where(pair => new[] { pair.Key, (string)pair.Value["NetBiosName"] }
                    .Concat(pair.Value["DomainControllers"]?.AsArray().Select(item => (string)item) ?? Enumerable.Empty<string>())
                    .Contains(server, StringComparer.OrdinalIgnoreCase))
                .Select(pair => new DirectoryDomain(pair.Key, (JsonObject)pair.Value))
                .FirstOrDefault();

        public int Port(bool ssl) => (int?)_node["Ports"]?[ssl ? "LDAPS" : "LDAP"] ?? (ssl ? 636 : 389);

        public DirectoryObject RootDse => new DirectoryObject("RootDSE", new JsonObject { ["defaultNamingContext"] = NamingContext }, this);

        /// <summary>The objects of the description, then the domain object (the head of the naming context) if they lack it.</summary>
        IEnumerable<DirectoryObject> Objects =>
            (_node["Objects"] as JsonObject ?? new JsonObject()).Select(pair => new DirectoryObject(pair.Key, (JsonObject)pair.Value, this))
                .Append(new DirectoryObject(NamingContext, new JsonObject(), this));

        /// <summary>The first object in the scope of a base name that the LDAP filter matches; null when none.</summary>
        public DirectoryObject Find(string baseName, SearchScope scope = SearchScope.Base, string filter = null)
        {
            var matches = filter == null ? item => true : LdapFilter.Parse(filter);
            return Objects.FirstOrDefault(item => InScope(item.DistinguishedName, baseName, scope) && matches(item));
        }

        static bool InScope(string name, string baseName, SearchScope scope)
        {
            if (name.Equals(baseName, StringComparison.OrdinalIgnoreCase))
            {
                return scope != SearchScope.OneLevel;
            }
            return scope != SearchScope.Base && name.EndsWith("," + baseName, StringComparison.OrdinalIgnoreCase)
                && (scope == SearchScope.Subtree || !Regex.IsMatch(name.Substring(0, name.Length - baseName.Length - 1), @"(?<!\\),"));
        }
    }
}
