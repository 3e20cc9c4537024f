// Stand-in for System.DirectoryServices and System.DirectoryServices.AccountManagement on the Windows host.
using System;
using System.Collections;

namespace System.DirectoryServices
{
    public enum SearchScope { Base, OneLevel, Subtree }

    public class DirectoryEntry : IDisposable
    {
        public void Dispose() { }
    }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope) => throw new NotImplementedException();
        public TimeSpan ClientTimeout { get; set; }
        public TimeSpan ServerTimeLimit { get; set; }
        public SearchResult FindOne() => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class SearchResult
    {
        public ResultPropertyCollection Properties => throw new NotImplementedException();
    }

    public class ResultPropertyCollection
    {
        public ResultPropertyValueCollection this[string name] => throw new NotImplementedException();
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        public object this[int index] => InnerList[index];
    }
}

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain, ApplicationDirectory }

    public enum IdentityType { SamAccountName, Name, UserPrincipalName, DistinguishedName, Sid, Guid }

    public class PrincipalContext : IDisposable
    {
        public void Dispose() { }
    }

    public class UserPrincipal : IDisposable
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => throw new NotImplementedException();
        public string GivenName => throw new NotImplementedException();
        public string Surname => throw new NotImplementedException();
        public string DisplayName => throw new NotImplementedException();
        public void Dispose() { }
    }
}
