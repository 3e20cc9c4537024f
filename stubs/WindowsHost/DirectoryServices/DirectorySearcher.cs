// Stand-in for System.DirectoryServices.DirectorySearcher on the Windows host: an LDAP filter evaluated over the
// objects of directory.json under the search root's distinguished name (see DirectoryDomain and LdapFilter).
using System.Collections;
using System.Linq;
using WindowsHost;

namespace System.DirectoryServices
{
    public enum SearchScope { Base, OneLevel, Subtree }

    public class DirectorySearcher : IDisposable
    {
        readonly DirectoryEntry _searchRoot;
        readonly string _filter;
        readonly string[] _propertiesToLoad;
        readonly SearchScope _scope;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            _searchRoot = searchRoot;
            _filter = filter;
            _propertiesToLoad = propertiesToLoad;
            _scope = scope;
        }

        /// <summary>
        /// In this stub ClientTimeout and ServerTimeLimit are only stored and never limit FindOne,
        /// unlike .NET, which applies them to the search.
        /// </summary>
        public TimeSpan ClientTimeout { get; set; }

        public TimeSpan ServerTimeLimit { get; set; }

        public SearchResult FindOne()
        {
            var root = _searchRoot.Bind();
            var found = root.Domain.Find(root.DistinguishedName, _scope, _filter);
            return found == null ? null : new SearchResult(found, _propertiesToLoad);
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(DirectoryObject found, string[] propertiesToLoad)
        {
            Properties = new ResultPropertyCollection(found, propertiesToLoad);
        }

        public ResultPropertyCollection Properties { get; }
    }

    public class ResultPropertyCollection
    {
        readonly DirectoryObject _found;
        readonly string[] _loaded;

        internal ResultPropertyCollection(DirectoryObject found, string[] loaded)
        {
            _found = found;
            _loaded = loaded;
        }

        /// <summary>The values of a property the search loaded (all when it named none); empty otherwise.</summary>
        public ResultPropertyValueCollection this[string name] =>
            new ResultPropertyValueCollection(_loaded == null || _loaded.Length == 0 || _loaded.Contains(name, StringComparer.OrdinalIgnoreCase) ? _found.Values(name) : new object[0]);
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(object[] values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index] => InnerList[index];
    }
}
