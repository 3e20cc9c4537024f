/*
 * Looks up the directory object for a computer, by default the local machine, and wraps it as an
 * ADObject. GetDirectoryEntry first resolves a distinguished name with an LDAP subtree search in
 * the domain that WMI reports the machine is joined to. If that fails and the configured mode
 * allows uncontrolled connections, it asks the WMI LDAP provider instead. It then binds a
 * DirectoryEntry to that name. If anything fails, it tries to build the object from WMI directory
 * properties, then from the bare name, and otherwise rethrows the original error.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using QuabeNix.ActiveDirectory;
using QuabeNix.ActiveDirectory.ObjectClass;
using QuabeNix.Diagnostics;
using QuabeNix.Reflection;

namespace QuabeNix.GalmeVia
{
	public static class ActiveDirectoryTargetScannerTools
	{
		/// <summary>
		/// Gets the <see cref="ADObject"/> for the current target.
		/// </summary>
		/// <param name="additionalProperties">The additional properties to request the system query for.</param>
		/// <param name="targetName">The name of the target to get the <see cref="ADObject"/> for. If blank, the current computer is used.</param>
		/// <returns>The <see cref="ADObject"/> for the current target or <see langword="null"/> if <paramref name="targetName"/> could not be resolved to a distinguished name.</returns>
		[CanBeNull]
		public static ADObject GetDirectoryEntry(IEnumerable<string> additionalProperties, string targetName = "")
		{
			var ldapConfig = ProgramInfo.Root.Resolve<IReadOnlyLDAPConfigurationSettings>();

			string distinguishedName = null;
			try
			{
				distinguishedName = ResolveDistinguishedName(ldapConfig, targetName);
				if (distinguishedName.IsEmpty())
					return null;

				additionalProperties = additionalProperties.AsArray();
				using (var entry = CreateDirectoryEntryFromDistinguishedName(distinguishedName))
				{
					try
					{
						// Builds the object with a Domain first; if that construction throws, it
						// retries with only the wrapped entry.
						return new ADObject(new Domain(), new ADObjectWrapper(entry, additionalProperties));
					}
					catch (Exception)
					{
						return new ADObject(new ADObjectWrapper(entry, additionalProperties));
					}
				}
			}
			catch (Exception ex)
			{
				// Attaches the LDAP path to the exception so it travels with a rethrow; the value
				// is null when no name was resolved.
				ex.Data["ADSIPATH"] = distinguishedName.IsEmpty() ? null : ("LDAP://" + distinguishedName);

				try
				{
					var wmiObject = MakeADObjectFromWmiIfAllowed(ldapConfig, targetName);
					if (wmiObject != null)
						return wmiObject;
				}
				catch (Exception) { }

				// Resolution worked but binding or wrapping failed, so an object built from the
				// name alone is returned instead of an error.
				if (distinguishedName.IsNotEmpty())
					return ADObject.FromDistinguishedName(distinguishedName);

				// Rethrows the captured exception; the plain throw after it makes the compiler
				// treat this path as ending in a throw.
				ex.Rethrow();
				throw;
			}
		}

		private static string GetComputerNameFromTargetName(string targetName)
		{
			// A blank target means the local machine, so "" resolves to Environment.MachineName.
			return targetName.IsEmpty()
					 ? Environment.MachineName
					 : targetName;
		}

		private static string ResolveDistinguishedName(IReadOnlyLDAPConfigurationSettings ldapConfig, string targetName)
		{
			string distinguishedName = null;
			Exception distinguishedNameLookupException = null;

			try
			{
				distinguishedName = FindDistinguishedNameWithoutWmi(GetComputerNameFromTargetName(targetName), ldapConfig);
			}
			catch (Exception ex)
			{
				distinguishedNameLookupException = ex;
			}

			// The WMI lookup runs whether the search threw or simply found nothing.
			if (distinguishedName.IsEmpty())
				distinguishedName = GetDistinguishedNameFromWmiIfAllowed(ldapConfig, targetName);

			// The search error surfaces only if the WMI fallback also gave no name; a search that
			// found nothing without throwing returns an empty result instead.
			if (distinguishedName.IsEmpty() && distinguishedNameLookupException != null)
				distinguishedNameLookupException.Rethrow();

			return distinguishedName;
		}

		private static string FindDistinguishedNameWithoutWmi(string computerName, IReadOnlyLDAPConfigurationSettings ldapConfig)
		{
			// Escapes LDAP filter metacharacters as backslash plus hex code. The backslash is
			// replaced first so the escapes added later are not escaped again, for example "a*b"
			// becomes "a\2ab".
			string EscapeFilterValue(string value)
			{
				return value.AsString()
							.Replace(@"\", @"\5c")
							.Replace("*", @"\2a")
							.Replace("(", @"\28")
							.Replace(")", @"\29")
							.Replace("\0", @"\00");
			}

			string domain = GetJoinedDomainName();
			// Thrown here, this is caught by ResolveDistinguishedName, so the WMI fallback still
			// gets its chance.
			if (domain.IsEmpty())
				throw new InvalidOperationException("Could not determine the domain this computer is joined to.");

			LDAPService service = new LDAPService(ldapConfig, QuabeNix.Diagnostics.Log.Current, domain, null, null);
			string defaultNamingContext = Domain.GetDefaultNamingContext(service, domain);

			using (var directoryEntry = service.GetDirectoryEntry(defaultNamingContext))
			using (var searcher = new DirectorySearcher(directoryEntry, $"(&(objectCategory=computer)(cn={EscapeFilterValue(computerName)}))", new string[] { "distinguishedName" }, SearchScope.Subtree) { ClientTimeout = Wmi.QueryTimeout, ServerTimeLimit = Wmi.QueryTimeout })
			{
				// FindOne returns null on no match, so the null-conditional leaves properties null
				// and the method returns null.
				var result = searcher.FindOne();
				var properties = result?.Properties["distinguishedName"];
				return properties.IsEmpty()
						 ? null
						 : properties[0].AsString();
			}
		}

		private static string GetJoinedDomainName()
		{
			try
			{
				// Returns null if the query yields nothing, throws, or the machine reports
				// PartOfDomain as false.
				var results = Wmi.QueryOne(@"root\cimv2", "select Domain, PartOfDomain from Win32_ComputerSystem");
				if (results == null)
					return null;

				return results["PartOfDomain"].Reflect().AsBool()
						 ? results["Domain"].AsString()
						 : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static bool IsWmiAllowed(IReadOnlyLDAPConfigurationSettings ldapConfig)
		{
			// WMI lookups are used only in modes that allow uncontrolled connections.
			return ldapConfig.Mode.AllowsUncontrolledConnections();
		}

		private static string GetWmiNamespace()
		{
			return @"root\directory\LDAP";
		}

		private static string MakeWqlString(string targetName, string selection)
		{
			// Escapes the name for a single-quoted WQL literal: backslashes are doubled and quotes
			// escaped, so O'Neil becomes O\'Neil.
			string wql = "select "
					   + selection
					   + " from ds_computer where ds_cn = '"
					   + GetComputerNameFromTargetName(targetName).Replace(@"\", @"\\").Replace("'", @"\'")
					   + "'";
			return wql;
		}

		private static string GetDistinguishedNameFromWmiIfAllowed(IReadOnlyLDAPConfigurationSettings ldapConfig, string target)
		{
			if (!IsWmiAllowed(ldapConfig))
				return null;

			var results = Wmi.QueryOne(GetWmiNamespace(), MakeWqlString(target, "ADSIPATH"));
			string adsiPath = results == null
						  ? null
						  : results["ADSIPATH"].AsString();
			return adsiPath.IsNotEmpty()
				 ? (adsiPath.SubstringAfterIgnoreCase("LDAP://")) // Remove "LDAP://" from the Distinguished Name
				 : null;
		}

		[CanBeNull]
		private static ADObject MakeADObjectFromWmiIfAllowed(IReadOnlyLDAPConfigurationSettings ldapConfig, string target)
		{
			if (!IsWmiAllowed(ldapConfig))
				return null;

			// These DS_ property names are joined with commas to form the select clause of the WQL
			// query.
			var properties = new List<string>();
			properties.Add("DS_distinguishedName");
			properties.Add("DS_dNSHostName");
			properties.Add("DS_description");
			properties.Add("DS_objectGUID");
			properties.Add("DS_lastLogonTimestamp");
			properties.Add("DS_whenCreated");
			properties.Add("DS_location");
			properties.Add("DS_name");
			properties.Add("DS_operatingSystem");
			properties.Add("DS_userAccountControl");
			properties.Add("DS_objectClass");

			string wql = MakeWqlString(target, properties.JoinWith(","));

			var results = Wmi.QueryOne(GetWmiNamespace(), wql);
			if (results != null)
				return ADObject.FromWmi(results);

			return null;
		}

		private static DirectoryEntry CreateDirectoryEntryFromDistinguishedName(string distinguishedName)
		{
			// The service is bound to the domain read from the name's own components, not to the
			// configured LDAP settings.
			string domainFromDn = ADPath.GetDomainName(distinguishedName);
			LDAPService service = new LDAPService(domainFromDn);
			return service.GetDirectoryEntry(distinguishedName);
		}
	}
}
