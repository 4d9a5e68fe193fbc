namespace taltaTro.Hurricane.Net.SoapBehaviors
{
    using System;
    using System.Configuration;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;

    /// <summary>
    /// Abstracts a plain user name password credential element
    /// </summary>
    public class PlainUserNamePasswordCredentials : ClientCredentialsElement
    {
        /// <summary>
        /// The _properties
        /// </summary>
        private ConfigurationPropertyCollection _properties;

        /// <summary>
        /// Gets the behavior type.
        /// </summary>
        /// <value>
        /// The type of the behavior.
        /// </value>
        public override Type BehaviorType
        {
            // WCF uses this type to create the behavior, so it must stay ClientCredentials for the
            // cast in CreateBehavior.
            get { return typeof(ClientCredentials); }
        }

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        public string UserName
        {
            get { return (string)base["userName"]; }
            set { base["userName"] = value; }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password
        {
            get { return (string)base["password"]; }
            set { base["password"] = value; }
        }

        /// <summary>
        /// Gets the <see cref="T:System.Configuration.ConfigurationPropertyCollection" /> of properties for the configuration element.
        /// </summary>
        /// <returns>The <see cref="T:System.Configuration.ConfigurationPropertyCollection" /> of properties for the element.</returns>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                try
                {
                    // The base collection is extended only once; adding the same names again would
                    // throw for duplicates.
                    if (_properties == null)
                    {
                        ConfigurationPropertyCollection configurationProperties = base.Properties;

                        // userName is required and must be at least one character long; a missing
                        // or empty value fails when the configuration is loaded.
                        configurationProperties.Add(new ConfigurationProperty("userName",
                                                                              typeof(string),
                                                                              null,
                                                                              null,
                                                                              new StringValidator(1),
                                                                              ConfigurationPropertyOptions.IsRequired));
                        // password is optional and defaults to an empty string.
                        configurationProperties.Add(new ConfigurationProperty("password", typeof(string), ""));
                        _properties = configurationProperties;
                    }
                    return _properties;
                }
                catch
                {
                    // If adding fails, whatever was cached is returned, which can be null on the
                    // first call.
                    return _properties;
                }
            }
        }

        /// <summary>
        /// Creates a behavior extension based on the current configuration settings.
        /// </summary>
        /// <returns>The behavior extension.</returns>
        protected override object CreateBehavior()
        {
            try
            {
                var credentials = (ClientCredentials)base.CreateBehavior();
                if (credentials != null)
                {
                    // The configured user name is set before ApplyConfiguration, so the base
                    // settings are applied on top of these values.
                    credentials.UserName.UserName = UserName;

                    if (Password != null)
                    {
                        credentials.UserName.Password = Password;
                    }

                    ApplyConfiguration(credentials);

                    return credentials;
                }
            }
            catch
            {
                // Any failure gives null rather than an exception, so a credential problem shows
                // up only as a missing behavior.
                return null;
            }

            return null;
        }
    }
}
