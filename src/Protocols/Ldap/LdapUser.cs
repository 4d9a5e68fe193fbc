namespace taltaTro.Hurricane.Net.Protocols.Ldap
{
    /// <summary>
    /// Supplies LdapUser object related data.
    /// </summary>
    /// <seealso cref="LdapManager"/>
    public class LdapUser
    {
        /// <summary>
        /// Gets or sets the account's name.
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the user's given name.
        /// </summary>
        public string GivenName { get; set; }

        /// <summary>
        /// Gets or sets the user's surname.
        /// </summary>
        public string SurName { get; set; }

        /// <summary>
        /// Gets or sets the user's email.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the user's title.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the user's initials.
        /// </summary>
        public string Initials { get; set; }

        /// <summary>
        /// Gets or sets the user's department.
        /// </summary>
        public string Department { get; set; }

        /// <summary>
        /// Gets or sets the user's principal name.
        /// </summary>
        public string PrincipalName { get; set; }

        /// <summary>
        /// Gets or sets the user's country.
        /// </summary>
        public string Country { get; set; }

        /// <summary>
        /// Gets or sets the user's distinguished name.
        /// </summary>
        public string DistinguishedName { get; set; }

        /// <summary>
        /// Gets or sets the user's postal code.
        /// </summary>
        public string PostalCode { get; set; }

        /// <summary>
        /// Gets or sets the user's description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the user's state.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Gets or sets the user's city.
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// Gets or sets the user's street name.
        /// </summary>
        public string Street { get; set; }
    }
}
