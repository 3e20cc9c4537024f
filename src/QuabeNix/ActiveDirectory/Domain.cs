using System;
using System.Collections.Generic;
using QuabeNix.ActiveDirectory.ObjectClass;

namespace QuabeNix.ActiveDirectory
{
    /// <summary>The domain this computer is joined to, and the objects read in it.</summary>
    public sealed class Domain
    {
        readonly LDAPService _service;

        /// <summary>Fails when the computer is joined to no domain.</summary>
        public Domain()
        {
            var computer = Wmi.QueryOne(@"root\cimv2", "select Domain, PartOfDomain from Win32_ComputerSystem");
            if (computer == null || !computer["PartOfDomain"].Reflect().AsBool())
            {
                throw new InvalidOperationException("This computer is not joined to a domain.");
            }
            _service = new LDAPService(computer["Domain"].AsString());
        }

        /// <summary>The domain's own naming context (DC=contoso,DC=com), as its RootDSE gives it.</summary>
        public static string GetDefaultNamingContext(LDAPService service, string domain)
        {
            using (var rootDse = service.GetDirectoryEntry("RootDSE"))
            {
                var context = rootDse.Properties["defaultNamingContext"].Value.AsString();
                if (context.IsEmpty())
                {
                    throw new InvalidOperationException("The domain {0} gives no default naming context.".FormatWith(domain));
                }
                return context;
            }
        }

        public ADObject GetGroup(string distinguishedName, IEnumerable<string> additionalProperties)
        {
            using (var entry = _service.GetDirectoryEntry(distinguishedName))
            {
                return new ADObject(this, new ADObjectWrapper(entry, additionalProperties));
            }
        }
    }
}
