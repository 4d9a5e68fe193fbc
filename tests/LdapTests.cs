/*
 * SlapdFixture starts a private slapd on a free port and loads it with the people of
 * Ldap/people.ldif. xUnit shares one fixture across all tests of LdapTests. Each test builds an
 * LdapManager that binds as a named person and checks authentication, lookup of a person and group
 * membership. Dispose stops the server and deletes its files.
 */
namespace taltaTro.Hurricane.Net.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;
    using Protocols.Ldap;
    using Xunit;

    /// <summary>
    /// Runs Debian's slapd on 127.0.0.1 with the people of Ldap/people.ldif for the tests of this class.
    /// </summary>
    public class SlapdFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own directory, which holds the written configuration and the
        /// server's data.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The template configuration and the LDIF are read from the Ldap folder beside the test
        /// assembly.
        /// </summary>
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ldap");
        private readonly Process _slapd;

        public SlapdFixture()
        {
            Port = Wait.FreePort();
            Directory.CreateDirectory(_directory);
            var config = Path.Combine(_directory, "slapd.conf");
            // The template goes through string.Format with the directory as {0}, so any literal
            // brace in it must be doubled.
            File.WriteAllText(config, string.Format(File.ReadAllText(Path.Combine(Data, "slapd.conf")), _directory));
            // slapadd must finish loading before slapd opens the same data, hence WaitForExit.
            Run("/usr/sbin/slapadd", $"-f {config} -l {Path.Combine(Data, "people.ldif")}").WaitForExit();
            // With -d slapd stays in the foreground, so _slapd is the server process itself and
            // Dispose can kill it.
            _slapd = Run("/usr/sbin/slapd", $"-d 0 -f {config} -h ldap://127.0.0.1:{Port}/");
            // SpinUntil polls IsListening for up to ten seconds; the constructor fails the tests
            // if the port never opens.
            Assert.True(SpinWait.SpinUntil(IsListening, TimeSpan.FromSeconds(10)), "slapd did not start.");
        }

        public int Port { get; }

        public LdapManager Manager(string name, string password)
        {
            // The path has no scheme and holds host, port and base DN. The bind DN puts the given
            // name under ou=people.
            return new LdapManager($"127.0.0.1:{Port}/dc=example,dc=org", $"cn={name},ou=people,dc=example,dc=org", password);
        }

        private static Process Run(string program, string arguments)
        {
            return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
        }

        /// <summary>
        /// A successful TCP connect means slapd accepts connections. A refused one waits 100 ms so
        /// the polling does not spin hot.
        /// </summary>
        private bool IsListening()
        {
            try
            {
                new TcpClient("127.0.0.1", Port).Close();
                return true;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
                return false;
            }
        }

        /// <summary>
        /// The process is waited for after Kill so that its files are released before the directory
        /// is deleted.
        /// </summary>
        public void Dispose()
        {
            _slapd.Kill();
            _slapd.WaitForExit();
            Directory.Delete(_directory, true);
        }
    }

    public class LdapTests : IClassFixture<SlapdFixture>
    {
        private readonly SlapdFixture _slapd;

        public LdapTests(SlapdFixture slapd)
        {
            _slapd = slapd;
        }

        [Fact]
        public void AuthenticateChecksThePassword()
        {
            Assert.True(_slapd.Manager("Jane Doe", "janepw").Authenticate());
            // A wrong password is expected to give false rather than an exception.
            Assert.False(_slapd.Manager("Jane Doe", "wrong").Authenticate());
        }

        [Fact]
        public void GetReturnsThePersonOrNull()
        {
            var manager = _slapd.Manager("Jane Doe", "janepw");
            var user = manager.Get("John Roe");

            Assert.Equal(new[] { "John", "Roe", "john@example.org", "Manager", "Paris" },
                         new[] { user.GivenName, user.SurName, user.Email, user.Title, user.City });
            // An attribute the person lacks is expected to come back as an empty string, not null.
            Assert.Equal(string.Empty, user.Department);
            Assert.Null(manager.Get("Nobody"));
            // A name with a wildcard is expected to give null, although both Jane Doe and John Roe
            // begin with J.
            Assert.Null(manager.Get("J*"));
        }

        [Fact]
        public void GroupsGiveTheirMembers()
        {
            var manager = _slapd.Manager("John Roe", "johnpw");

            // Members are sorted before the comparison because the directory does not fix their
            // order.
            Assert.Equal(new[] { "Jane Doe", "John Roe" }, manager.GetNamesOfGroup("Staff").OrderBy(name => name));
            Assert.Equal(new[] { "jane@example.org", "john@example.org" }, manager.GetUsersOfGroup("Staff").Select(user => user.Email).OrderBy(mail => mail));
            Assert.Equal("richard@example.org", Assert.Single(manager.GetUsersOfGroup("Board")).Email);
        }
    }
}
