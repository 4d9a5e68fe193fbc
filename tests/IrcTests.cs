/*
 * Runs a Listener on a free loopback port as a fake IRC server, connects an IrcClient over a
 * Client to it and checks both directions of traffic. Lines the client sends are rebuilt on the
 * server side into _serverLines. Lines the server sends become events that the handlers format as
 * strings into _events. Tests read both collections in order through Wait.For. The last test
 * instead builds the IrcClient on the Listener itself and talks to it from a plain Client.
 */
namespace taltaTro.Hurricane.Net.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Text;
    using System.Threading;
    using Protocols.Irc;
    using Protocols.Tcp;
    using Xunit;

    public class IrcTests : IDisposable
    {
        private readonly Listener _server = new Listener { Address = IPAddress.Loopback, Port = Wait.FreePort() };
        /// <summary>
        /// Holds complete lines the server received, without their CRLF, in arrival order.
        /// </summary>
        private readonly BlockingCollection<string> _serverLines = new BlockingCollection<string>();
        /// <summary>
        /// Each handler adds one formatted string per event, so a test can compare an event and its
        /// arguments with a single string.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        /// <summary>
        /// Carries a partial line over from one DataHasArrived call to the next.
        /// </summary>
        private readonly StringBuilder _pending = new StringBuilder();
        /// <summary>
        /// Stays null in tests that never call Connect, which is why Dispose checks it.
        /// </summary>
        private IrcClient _irc;
        /// <summary>
        /// The server's identifier for the accepted connection; Serve needs it to address the
        /// client.
        /// </summary>
        private Guid _clientIdentifier;

        public void Dispose()
        {
            // The listener-only test never creates _irc, so only the server is stopped then.
            if (_irc != null)
            {
                _irc.Socket.Stop();
            }

            _server.Stop();
        }

        /// <summary>
        /// Starts the server side, connects an IrcClient over a Client to it and records its events.
        /// </summary>
        private void Connect()
        {
            var connected = new BlockingCollection<Guid>();
            _server.RemoteEndpointHasConnected += (sender, e) => connected.Add(e.Identifier);
            // Incoming data can end mid-line, so each chunk is appended to _pending and only whole
            // lines are passed on.
            _server.DataHasArrived += (sender, e) =>
            {
                // The lock keeps append, split and remove together as one step if chunks arrive on
                // different threads.
                lock (_pending)
                {
                    _pending.Append(e.Message);
                    var text = _pending.ToString();
                    // Everything before the last CRLF is whole lines. For example, "NICK
                    // alice\r\nUSE" gives end 10, queues "NICK alice" and leaves "USE" pending.
                    var end = text.LastIndexOf("\r\n", StringComparison.Ordinal);
                    // No CRLF yet, so the text stays buffered until more arrives.
                    if (end < 0)
                    {
                        return;
                    }

                    // The Substring excludes the final CRLF, so the split produces no trailing
                    // empty line.
                    foreach (var line in text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None))
                    {
                        _serverLines.Add(line);
                    }

                    // Removes end + 2 characters so that the last CRLF goes too.
                    _pending.Remove(0, end + 2);
                }
            };
            _server.Start();

            _irc = new IrcClient(new Client()) { NickName = "alice", Email = "alice@example.org", RealName = "Alice Liddell" };
            // Records whether the identifier passed to OnPing equals the EntityIdentifier of the
            // Client under the IrcClient; the ping test expects True.
            _irc.OnPing += (id, address, key) => _events.Add($"ping {key} {id == ((Client)_irc.Socket).EntityIdentifier} {address}");
            _irc.OnMessage += (id, address, from, target, host, message, mail) => _events.Add($"message {from} {target} {host} {message} {mail}");
            _irc.OnAction += (id, address, from, target, host, message, mail) => _events.Add($"action {from} {target} {host} {message} {mail}");
            _irc.OnNotice += (id, address, from, target, host, message, mail) => _events.Add($"notice {from} {target} {host} {message} {mail}");
            _irc.OnJoin += (id, address, nick, channel, host) => _events.Add($"join {nick} {channel} {host}");
            _irc.OnPart += (id, address, nick, channel, host) => _events.Add($"part {nick} {channel} {host}");
            // Only nick and host are recorded; the channel and quit message are left out of the
            // string.
            _irc.OnQuit += (id, address, nick, channel, host, message) => _events.Add($"quit {nick} {host}");
            _irc.OnKick += (id, address, nick, channel, from, host) => _events.Add($"kick {nick} {channel} {from} {host}");
            _irc.OnInvite += (id, address, nick, channel, from, host) => _events.Add($"invite {nick} {channel} {from} {host}");
            // Names are joined with commas, so a 353 reply of "@bob alice" is expected as "names
            // @bob,alice".
            _irc.OnUserListRetrieval += (id, address, users) => _events.Add("names " + string.Join(",", users));
            _irc.OnUserInChannelListRetrieval += (id, address, channel, users) => _events.Add($"entry {channel} {users}");
            _irc.OnChannelListRetrieval += (id, address, channels) => _events.Add("list " + string.Join(",", channels));
            _irc.OnLogin += (id, address) => _events.Add("login");
            _irc.Connect("127.0.0.1", _server.Port);
            // Blocks until the server reports the connection, so _clientIdentifier is set before
            // any Serve call.
            _clientIdentifier = Wait.For(connected);
        }

        /// <summary>
        /// Sends the text exactly as given, with no CRLF added. This lets a test send several lines
        /// at once or split one line across two sends.
        /// </summary>
        private void Serve(string lines)
        {
            _server.Send(lines, _clientIdentifier);
        }

        /// <summary>
        /// Login is expected to send NICK and then USER. USER carries the domain part of Email and
        /// the connected address, each in quotes, and the real name after a colon.
        /// </summary>
        [Fact]
        public void LoginSendsNickThenUser()
        {
            Connect();
            _irc.Login();

            Assert.Equal("NICK alice", Wait.For(_serverLines));
            Assert.Equal("USER alice \"example.org\" \"127.0.0.1\" :Alice Liddell", Wait.For(_serverLines));
        }

        /// <summary>
        /// Each command's line is read back before the next one runs, so every call is matched to
        /// exactly one line. The expectations show that ChangeNick turns the space into an
        /// underscore, and that Mode and Kick put the channel before the nick.
        /// </summary>
        [Fact]
        public void CommandsPutTheirLinesOnTheWire()
        {
            Connect();
            var commands = new Tuple<Action, string>[]
            {
                Tuple.Create<Action, string>(() => _irc.ChangeNick("new nick"), "NICK new_nick"),
                Tuple.Create<Action, string>(() => _irc.Join("#test", "key"), "JOIN #test key"),
                Tuple.Create<Action, string>(() => _irc.Part("#test"), "PART #test"),
                Tuple.Create<Action, string>(() => _irc.Mode("+o", "#test", "bob"), "MODE #test +o bob"),
                Tuple.Create<Action, string>(() => _irc.UserIp("bob"), "USERIP bob"),
                Tuple.Create<Action, string>(() => _irc.SendAction("waves", "#test"), "PRIVMSG #test :\u0001ACTION waves\u0001"),
                Tuple.Create<Action, string>(() => _irc.SendMessage("hi there", "#test"), "PRIVMSG #test :hi there"),
                Tuple.Create<Action, string>(() => _irc.SendNotice("psst", "bob"), "NOTICE bob :psst"),
                Tuple.Create<Action, string>(() => _irc.Kick("bob", "#test", "go away"), "KICK #test bob :go away"),
                Tuple.Create<Action, string>(() => _irc.RequestUsersOfChannelList("#test"), "NAMES #test"),
                Tuple.Create<Action, string>(() => _irc.Kill("bob", "spam"), "KILL bob :spam"),
                Tuple.Create<Action, string>(() => _irc.ForceJoin("bob", "#test"), "SAJOIN bob #test"),
                Tuple.Create<Action, string>(() => _irc.AdminLogin("admin", "secret"), "OPER admin secret"),
                Tuple.Create<Action, string>(() => _irc.ForceRealNameChange("bob", "Bobby"), "CHGNAME bob Bobby"),
                Tuple.Create<Action, string>(() => _irc.ForceHostChange("bob", "new.host"), "CHGHOST bob new.host"),
                Tuple.Create<Action, string>(() => _irc.ForceRehash(), "REHASH"),
                Tuple.Create<Action, string>(() => _irc.RequestChannelList(), "LIST"),
                Tuple.Create<Action, string>(() => _irc.Quit("bye"), "QUIT :bye")
            };

            foreach (var command in commands)
            {
                command.Item1();
                Assert.Equal(command.Item2, Wait.For(_serverLines));
            }
        }

        [Fact]
        public void IncomingLinesRaiseTheirEvents()
        {
            Connect();
            // JOIN with or without a colon before the channel gives the same event. The message
            // containing "451" and "JOIN" must still count as a plain message. A 322 entry reports
            // the channel without '#' together with its count, even when the topic is empty. The
            // 323 line then lists the channels gathered from the 322 lines before it. Both 422 and
            // 376 count as login.
            var expectations = new[]
            {
                Tuple.Create(":bob!~bob@host.example PRIVMSG #test :hi there", "message bob #test host.example hi there bob"),
                Tuple.Create(":bob!~bob@host.example PRIVMSG #test :\u0001ACTION waves\u0001", "action bob #test host.example waves bob"),
                Tuple.Create(":bob!~bob@host.example NOTICE alice :psst", "notice bob alice host.example psst bob"),
                Tuple.Create(":bob!~bob@host.example JOIN :#test", "join bob #test host.example"),
                Tuple.Create(":bob!~bob@host.example JOIN #test", "join bob #test host.example"),
                Tuple.Create(":bob!~bob@h PRIVMSG #test :see 451 and JOIN here", "message bob #test h see 451 and JOIN here bob"),
                Tuple.Create(":bob!~bob@host.example PART #test :see you", "part bob #test host.example"),
                Tuple.Create(":bob!~bob@host.example QUIT :gone", "quit bob host.example"),
                Tuple.Create(":bob!~bob@host.example KICK #test alice :go away", "kick alice #test bob host.example"),
                Tuple.Create(":bob!~bob@host.example INVITE alice #other", "invite alice #other bob host.example"),
                Tuple.Create(":irc.local 353 alice = #test :@bob alice", "names @bob,alice"),
                Tuple.Create(":irc.local 322 alice #test 2 :a topic", "entry test 2"),
                Tuple.Create(":irc.local 322 alice #dev 5 :", "entry dev 5"),
                Tuple.Create(":irc.local 323 alice :End of LIST", "list test,dev"),
                Tuple.Create(":irc.local 422 alice :MOTD File is missing", "login"),
                Tuple.Create(":irc.local 376 alice :End of MOTD command", "login")
            };

            foreach (var expectation in expectations)
            {
                // Each expectation is sent as its own line and produces one event, which is read
                // before the next line is sent.
                Serve(expectation.Item1 + "\r\n");
                Assert.Equal(expectation.Item2, Wait.For(_events));
            }

            // The client is expected to answer with PONG and the same token and to raise OnPing
            // with its own identifier and the address 127.0.0.1.
            Serve("PING :token42\r\n");
            Assert.Equal("PONG token42", Wait.For(_serverLines));
            Assert.Equal("ping token42 True 127.0.0.1", Wait.For(_events));

            // Two lines in one send must give two events, in order.
            Serve(":bob!~bob@h JOIN :#one\r\n:bob!~bob@h JOIN :#two\r\n");
            Assert.Equal("join bob #one h", Wait.For(_events));
            Assert.Equal("join bob #two h", Wait.For(_events));

            // The line is sent in two parts with a pause between them. The client must hold the
            // first part until the CRLF arrives and then raise a single message.
            Serve(":bob!~bob@h PRIVMSG #test :half");
            Thread.Sleep(200);
            Serve(" a line\r\n");
            Assert.Equal("message bob #test h half a line bob", Wait.For(_events));

            // A 451 reply makes the client send NICK and USER again, and it raises no event of its
            // own.
            Serve(":irc.local 451 * :You have not registered\r\n");
            Assert.Equal("NICK alice", Wait.For(_serverLines));
            Assert.StartsWith("USER alice ", Wait.For(_serverLines));
            Assert.Empty(_events);
        }

        [Fact]
        public void IrcClientOverListenerReportsEachAcceptedClient()
        {
            var connects = new BlockingCollection<Tuple<Guid, IPAddress>>();
            var messages = new BlockingCollection<Tuple<Guid, IPAddress, string>>();
            // The IrcClient is created on the Listener before Start, so the first accepted client
            // is already covered by its handlers.
            var irc = new IrcClient(_server);
            irc.OnConnect += (id, address) => connects.Add(Tuple.Create(id, address));
            irc.OnMessage += (id, address, from, target, host, message, mail) => messages.Add(Tuple.Create(id, address, message));
            _server.Start();

            var client = new Client(IPAddress.Loopback, _server.Port);
            client.Start();
            client.Send(":bob!~bob@host PRIVMSG #test :hello server\r\n");
            var connect = Wait.For(connects);
            var received = Wait.For(messages);

            // The identifier reported with the event must be one the listener knows as a live
            // client, and the same identifier comes with the message.
            Assert.True(_server.IsClientAvailable(connect.Item1));
            Assert.Equal(IPAddress.Loopback, connect.Item2);
            Assert.Equal(Tuple.Create(connect.Item1, IPAddress.Loopback, "hello server"), received);
            client.Stop();
        }
    }
}
