/*
 * Checks two pieces that depend on the platform. DnsClient.QueryMx must throw
 * NotSupportedException on the machine running the tests. PlainUserNamePasswordCredentials must be
 * readable as a WCF endpoint behavior from a configuration file. Each configuration is written to
 * a temporary file, opened as a mapped exe configuration and read back as the named behavior.
 */
namespace taltaTro.Hurricane.Net.Tests
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.ServiceModel.Configuration;
    using SoapBehaviors;
    using Xunit;

    public class PlatformTests
    {
        /// <summary>
        /// {0} receives the behavior element's assembly-qualified type name and {1} the user name.
        /// The password is always "secret".
        /// </summary>
        private const string ConfigTemplate = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <system.serviceModel>
    <extensions>
      <behaviorExtensions>
        <add name=""plainCredentials"" type=""{0}"" />
      </behaviorExtensions>
    </extensions>
    <behaviors>
      <endpointBehaviors>
        <behavior name=""withCredentials"">
          <plainCredentials userName=""{1}"" password=""secret"" />
        </behavior>
      </endpointBehaviors>
    </behaviors>
  </system.serviceModel>
</configuration>";

        [Fact]
        public void QueryMxNeedsWindows()
        {
            Assert.Throws<NotSupportedException>(() => DnsClient.QueryMx("example.org"));
        }

        /// <summary>
        /// Writes the filled template to a temporary file and opens it with ConfigurationManager.
        /// Reading the section group loads the element, so a bad value throws here. The finally
        /// block deletes the file whether loading succeeds or throws.
        /// </summary>
        private static EndpointBehaviorElement LoadBehavior(string userName)
        {
            var path = Path.GetTempFileName();
            // The assembly-qualified name lets the configuration system find and load the element
            // type.
            File.WriteAllText(path, string.Format(ConfigTemplate, typeof(PlainUserNamePasswordCredentials).AssemblyQualifiedName, userName));
            try
            {
                var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
                return ServiceModelSectionGroup.GetSectionGroup(configuration).Behaviors.EndpointBehaviors["withCredentials"];
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void CredentialsElementIsReadFromConfiguration()
        {
            // The behavior must hold exactly one element, and it must be the credentials element
            // with both attributes read.
            var element = Assert.IsType<PlainUserNamePasswordCredentials>(Assert.Single(LoadBehavior("alice")));
            Assert.Equal("alice", element.UserName);
            Assert.Equal("secret", element.Password);
        }

        [Fact]
        public void EmptyUserNameFailsToLoad()
        {
            // An empty userName must fail as a ConfigurationException whose message names the
            // attribute.
            Assert.Contains("userName", Assert.ThrowsAny<ConfigurationException>(() => LoadBehavior("")).Message);
        }
    }
}
