// Stand-in for .NET Framework's System.DirectoryServices, built where the framework's can't be used:
// Mono's leaves DirectoryEntry.NativeObject unimplemented. It holds only what LdapManager calls and
// hands the LDAP work on to Mono's Novell.Directory.Ldap.
namespace System.DirectoryServices
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using Novell.Directory.Ldap;

    /// <summary>
    /// An entry of an LDAP directory, named by a path of the form LDAP://host[:port]/baseDN.
    /// </summary>
    public class DirectoryEntry
    {
        private readonly Uri _path;
        private readonly string _username;
        private readonly string _password;
        private LdapConnection _connection;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryEntry" /> class; nothing is contacted yet.
        /// </summary>
        /// <param name="path">The path, LDAP://host[:port]/baseDN.</param>
        /// <param name="username">The DN to bind with.</param>
        /// <param name="password">The password.</param>
        public DirectoryEntry(string path, string username, string password)
        {
            _path = new Uri(path);
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Gets the base DN of the path.
        /// </summary>
        internal string BaseDn
        {
            get { return Uri.UnescapeDataString(_path.AbsolutePath.TrimStart('/')); }
        }

        /// <summary>
        /// Gets the bound connection; connects and binds on first use, and throws when the bind fails.
        /// </summary>
        public object NativeObject
        {
            get
            {
                if (_connection == null)
                {
                    var connection = new LdapConnection();
                    connection.Connect(_path.Host, _path.Port);
                    try
                    {
                        connection.Bind(_username, _password);
                    }
                    catch
                    {
                        connection.Disconnect();
                        throw;
                    }

                    _connection = connection;
                }

                return _connection;
            }
        }
    }

    /// <summary>
    /// Searches the subtree under a <see cref="DirectoryEntry" />.
    /// </summary>
    public class DirectorySearcher
    {
        private readonly DirectoryEntry _searchRoot;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectorySearcher" /> class.
        /// </summary>
        /// <param name="searchRoot">The entry to search under.</param>
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            _searchRoot = searchRoot;
            PropertiesToLoad = new StringCollection();
        }

        /// <summary>
        /// Gets or sets the LDAP filter.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Gets the names of the attributes to load.
        /// </summary>
        public StringCollection PropertiesToLoad { get; private set; }

        /// <summary>
        /// Finds the first entry that matches the filter.
        /// </summary>
        /// <returns>The entry, or null when nothing matches.</returns>
        public SearchResult FindOne()
        {
            var attributes = new string[PropertiesToLoad.Count];
            PropertiesToLoad.CopyTo(attributes, 0);
            var results = ((LdapConnection)_searchRoot.NativeObject).Search(_searchRoot.BaseDn, LdapConnection.SCOPE_SUB, Filter, attributes, false);
            return results.hasMore() ? new SearchResult(results.next()) : null;
        }
    }

    /// <summary>
    /// An entry found by a <see cref="DirectorySearcher" />.
    /// </summary>
    public class SearchResult
    {
        internal SearchResult(LdapEntry entry)
        {
            Properties = new ResultPropertyCollection(entry.getAttributeSet());
        }

        /// <summary>
        /// Gets the attributes of the entry.
        /// </summary>
        public ResultPropertyCollection Properties { get; private set; }
    }

    /// <summary>
    /// The attributes of a <see cref="SearchResult" />, by name whatever its case.
    /// </summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, string[]> _values = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        internal ResultPropertyCollection(LdapAttributeSet attributes)
        {
            foreach (LdapAttribute attribute in attributes)
            {
                _values[attribute.Name] = attribute.StringValueArray;
            }
        }

        /// <summary>
        /// Gets the values of an attribute, empty when the entry has none.
        /// </summary>
        /// <param name="name">The attribute name.</param>
        public ICollection this[string name]
        {
            get
            {
                string[] values;
                return _values.TryGetValue(name, out values) ? values : new string[0];
            }
        }
    }
}
