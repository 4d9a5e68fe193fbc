using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using taltaTro.Hurricane.Extensions;

namespace taltaTro.Hurricane.Net.Protocols.Ldap
{
    /// <summary>
    /// This <see cref="LdapManager"/> class provides a how to on how to retrieve specific information from LDAP. It is also a mere base class to harvest from.
    /// </summary>
    public class LdapManager
    {
        /// <summary>
        /// Only _password feeds the secure copy below; _domain and _username are used in plain form
        /// when binding.
        /// </summary>
        private readonly string _domain;
        private readonly string _username;
        private readonly string _password;

        private readonly IntPtr _secureStringPointer;
        private DirectoryEntry _ldapRootEntry;

        private bool _isAuthenticated;

        /// <summary>
        /// Instantiates a new <see cref="LdapManager"/>.
        /// </summary>
        public LdapManager(string domain, string username, string password)
        {
            _domain = domain;
            _username = username;
            _password = password;

            // The password is held as an unmanaged BSTR for the lifetime of this instance and
            // turned back into a string only when Authenticate builds the root entry.
            _secureStringPointer = Marshal.SecureStringToBSTR(_password.ToSecureString());
        }

        /// <summary>
        /// This method initializes the authentication with LDAP.
        /// </summary>
        public bool Authenticate()
        {
            try
            {
                // Once a bind has succeeded, later calls return at once and reuse the same
                // _ldapRootEntry, so changed credentials are never re-checked.
                if (_isAuthenticated)
                {
                    return true;
                }

                // Creating a DirectoryEntry does not contact the server. A bad domain or bad
                // credentials only show up when the native object is touched on the next line.
                _ldapRootEntry = new DirectoryEntry("LDAP://" + _domain, _username, Marshal.PtrToStringBSTR(_secureStringPointer));

                // access the underlying System._ComObject, required for the authentication attempt
                var obj = _ldapRootEntry.NativeObject;

                // The flag is set only after NativeObject returned without throwing. Any bind
                // failure goes to the catch block and leaves it false.
                _isAuthenticated = true;
                return true;
            }
            catch (Exception)
            {
                _isAuthenticated = false;
                return false;
            }
        }

        /// <summary>
        /// Gets all names of the specified group's <see cref="LdapUser"/> in LDAP.
        /// </summary>
        public IEnumerable<string> GetNamesOfGroup(string groupName)
        {
            // The result is ignored. If the bind failed, the search below fails too and the method
            // returns null.
            Authenticate();

            // Create the DirectorySearcher object as searcher
            var searcher = new DirectorySearcher(_ldapRootEntry) { Filter = string.Format("CN={0}", EscapeFilterValue(groupName)) };
            searcher.PropertiesToLoad.Add("member");

            try
            {
                // search on the LDAP server
                var result = searcher.FindOne();
                var tempUsernames = new List<string>();
                foreach (var member in result.Properties["member"])
                {
                    // Each member value is a distinguished name. Only the text from the first '='
                    // up to the next unescaped ',' is kept, with its escapes undone. For example,
                    // "CN=Doe\, Jane,OU=Staff,DC=corp" becomes "Doe, Jane".
                    var toBeFound = Regex.Replace(Regex.Match(member.ToString(), @"=((?:\\.|[^,\\])*)").Groups[1].Value, @"\\(.)", "$1");
                    tempUsernames.Add(toBeFound);
                }

                return tempUsernames;
            }
            catch (Exception)
            {
                // A missing group also ends here. FindOne returns null when nothing matches, and
                // reading Properties from that null throws.
                return null;
            }
        }

        /// <summary>
        /// Gets all of the specified group's <see cref="LdapUser"/> in LDAP.
        /// </summary>
        public IEnumerable<LdapUser> GetUsersOfGroup(string groupName)
        {
            try
            {
                Authenticate();

                var users = new List<LdapUser>();
                var usernames = GetNamesOfGroup(groupName);

                // A null from GetNamesOfGroup makes this loop throw, so a failed group lookup also
                // returns null here.
                foreach (var username in usernames)
                {
                    // Get returns null for a member it cannot resolve, and that member is left out.
                    var user = Get(username);
                    if (user != null)
                    {
                        users.Add(user);
                    }
                }

                return users;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the <see cref="LdapUser"/> from LDAP.
        /// </summary>
        public LdapUser Get(string name)
        {
            Authenticate();

            // Create the DirectorySearcher object as searcher
            var searcher = new DirectorySearcher(_ldapRootEntry) { Filter = string.Format("CN={0}", EscapeFilterValue(name)) };
            searcher.PropertiesToLoad.Add("sAMAccountName");
            searcher.PropertiesToLoad.Add("givenName");
            searcher.PropertiesToLoad.Add("sn");
            searcher.PropertiesToLoad.Add("mail");
            searcher.PropertiesToLoad.Add("title");
            searcher.PropertiesToLoad.Add("initials");
            searcher.PropertiesToLoad.Add("department");
            searcher.PropertiesToLoad.Add("userPrincipalName");
            searcher.PropertiesToLoad.Add("co");
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("postalCode");
            searcher.PropertiesToLoad.Add("description");
            searcher.PropertiesToLoad.Add("st");
            searcher.PropertiesToLoad.Add("l");
            searcher.PropertiesToLoad.Add("streetAddress");
            try
            {
                // search on the LDAP server
                var result = searcher.FindOne();

                // Every attribute goes through GetValue, so an attribute missing from the entry
                // becomes an empty string, never null.
                return new LdapUser
                {
                    AccountName = GetValue(result, "sAMAccountName"),
                    GivenName = GetValue(result, "givenName"),
                    SurName = GetValue(result, "sn"),
                    Email = GetValue(result, "mail"),
                    Title = GetValue(result, "title"),
                    Initials = GetValue(result, "initials"),
                    Department = GetValue(result, "department"),
                    PrincipalName = GetValue(result, "userPrincipalName"),
                    Country = GetValue(result, "co"),
                    DistinguishedName = GetValue(result, "distinguishedName"),
                    PostalCode = GetValue(result, "postalCode"),
                    Description = GetValue(result, "description"),
                    State = GetValue(result, "st"),
                    City = GetValue(result, "l"),
                    Street = GetValue(result, "streetAddress"),
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only the first value of a multi-valued attribute is returned. An absent or empty
        /// attribute yields string.Empty.
        /// </summary>
        private string GetValue(SearchResult searchResult, string propertyName)
        {
            foreach (var member in searchResult.Properties[propertyName])
            {
                return member.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Escapes the characters that are special in an LDAP search filter as a backslash followed
        /// by two hex digits. For example, "a*(b)" becomes "a\2a\28b\29". Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder();
            foreach (var character in value)
            {
                switch (character)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(character);
                        break;
                }
            }

            return builder.ToString();
        }
    }
}
