using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using taltaTro.Hurricane.Entities;
using taltaTro.Hurricane.Extensions;
using taltaTro.Hurricane.Net.Protocols.Tcp;

namespace taltaTro.Hurricane.Net.Protocols.Irc
{
    /// <summary>
    /// This class is a basic implementation of the IRC chat protocol as described on <see href="https://tools.ietf.org/html/rfc2812">IETF.org</see>. The class has been made with its properties in mind to support reusing. 
    /// </summary>
    public class IrcClient : Entity
    {
        /// <summary>
        /// The fields behind the properties are also overwritten by Login and ChangeNick, so they
        /// always hold the last values sent to the server.
        /// </summary>
        private string _email;
        private string _nickName;
        private string _realName;
        private ISocket _socket;
        private string _version;

        /// <summary>
        /// Collects the channels of the 322 lines until the 323 that ends the channel list.
        /// </summary>
        private readonly List<string> _channelList = new List<string>();

        /// <summary>
        /// Holds, for each sender, the text after its last line break until the rest of that line arrives.
        /// </summary>
        private readonly Dictionary<Guid, string> _pendingLines = new Dictionary<Guid, string>();

        /// <summary>
        /// Handlers are attached straight away. A socket swapped in later through the Socket
        /// property gets no handlers unless Initialize is called again.
        /// </summary>
        public IrcClient(ISocket socket)
        {
            _socket = socket;
            Initialize();
        }

        #region Properties

        public string NickName
        {
            get { return _nickName; }
            set { _nickName = value; }
        }

        public string RealName
        {
            get { return _realName; }
            set { _realName = value; }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        public ISocket Socket
        {
            get { return _socket; }
            set { _socket = value; }
        }

        #endregion

        #region Init

        /// <summary>
        /// Each call adds the handlers once more, so calling it twice on the same socket makes
        /// every event fire twice.
        /// </summary>
        public void Initialize()
        {
            _socket.RemoteEndpointHasConnected += SocketRemoteEndpointHasConnected;
            _socket.RemoteEndpointHasDisconnected += SocketRemoteEndpointHasDisconnected;
            _socket.DataHasArrived += SocketDataHasArrived;
        }

        private void SocketDataHasArrived(object sender, SocketDataEventArgs e)
        {
            // One arrival may carry several lines, or part of one. Splitting on both CR and LF
            // leaves empty pieces between them, and those are skipped below. The last piece is not
            // ended by a line break yet, so it waits for the next arrival from the same sender.
            string[] splittedCommands;
            lock (_pendingLines)
            {
                string pending;
                _pendingLines.TryGetValue(e.Identifier, out pending);
                splittedCommands = (pending + e.Message).Split('\r', '\n');
                _pendingLines[e.Identifier] = splittedCommands[splittedCommands.Length - 1];
            }

            foreach (var command in splittedCommands.Take(splittedCommands.Length - 1))
            {
                if (!string.IsNullOrEmpty(command.Trim()))
                {
                    // The remote address is read from the sending socket, which assumes its
                    // RemoteEndPoint is an IPEndPoint.
                    ProcessIrcStream(command, e.Identifier, ((IPEndPoint)e.Socket.RemoteEndPoint).Address);
                }
            }
        }

        private void SocketRemoteEndpointHasDisconnected(object sender, SocketEventArgs e)
        {
            lock (_pendingLines)
            {
                _pendingLines.Remove(e.Identifier);
            }

            if (OnDisconnect != null)
                OnDisconnect(e.Identifier, ((IPEndPoint)e.Socket.RemoteEndPoint).Address);
        }

        private void SocketRemoteEndpointHasConnected(object sender, SocketEventArgs e)
        {
            if (OnConnect != null)
                OnConnect(e.Identifier, ((IPEndPoint)e.Socket.RemoteEndPoint).Address);
        }

        #endregion

        #region Handling

        private void ProcessIrcStream(string data, Guid clientId, IPAddress clientAddress)
        {
            // Every non-empty line is reported raw before any parsing, including PING lines.
            if (OnRawStream != null)
                OnRawStream(clientId, clientAddress, data);

            var stream = data;

            // The check ignores case and needs a trailing space. PING is answered with PONG and
            // the same token, then processing stops, so PING lines never reach the handlers below.
            if (stream.ToLower().Left(5) == "ping ")
            {
                _socket.Send($"PONG {stream.ExtractFromRight(":")}\r\n");
                if (OnPing != null)
                    OnPing(clientId, clientAddress, stream.ExtractFromRight(":"));

                return;
            }

            var from = stream.Extract(":", "!", 0);
            var host = stream.Extract("@", " ", 0);
            // The command words are looked for only before the trailing " :" parameter, so the
            // text of a message never counts as a command.
            var head = stream.Split(new[] { " :" }, 2, StringSplitOptions.None)[0] + " ";
            // The checks below do not exclude each other. A line containing several of these words
            // raises every matching event.
            if (head.Contains(" KICK "))
            {
                // IRC sends the channel first, then the kicked nick up to " :".
                var channel = stream.Extract("KICK ", " ", 0);
                var nick = stream.Extract($"KICK {channel} ", " :", 0);
                if (OnKick != null)
                    OnKick(clientId, clientAddress, nick, channel, from, host);
            }

            if (head.Contains(" INVITE "))
            {
                var target = stream.Extract("INVITE ", " ", 0);
                var channel = stream.Extract($"INVITE {target} ", "", 0).TrimStart(':');
                if (OnInvite != null)
                    OnInvite(clientId, clientAddress, target, channel, from, host);
            }

            if (head.Contains(" PRIVMSG "))
            {
                //~NormalUser@*
                var mail = stream.Extract("~", "@", 0);
                var target = stream.Extract("PRIVMSG ", " :", 0);
                var message = stream.Extract(target + " :", "", 0);
                if (message.Left(7) == "\u0001ACTION")
                {
                    if (OnAction != null)
                        OnAction(clientId, clientAddress, from, target, host, message.Extract("\u0001ACTION ", "\u0001", 0), mail);
                }
                else
                {
                    if (OnMessage != null)
                        OnMessage(clientId, clientAddress, from, target, host, message, mail);
                }
            }

            if (head.Contains(" NOTICE "))
            {
                var mail = stream.Extract("~", "@", 0);
                //NOTICE NotInChannel 
                var target = stream.Extract("NOTICE ", " :", 0);
                var message = stream.Extract(target + " :", "", 0);
                if (OnNotice != null)
                    OnNotice(clientId, clientAddress, from, target, host, message, mail);
            }

            if (head.Contains(" JOIN "))
            {
                // The channel may come with or without a leading colon.
                var channel = stream.Extract("JOIN ", "", 0).TrimStart(':');
                if (OnJoin != null)
                    OnJoin(clientId, clientAddress, from, channel, host);
            }

            if (head.Contains(" PART "))
            {
                var channel = stream.Extract("PART ", "", 0).Split(' ')[0];
                if (OnPart != null)
                    OnPart(clientId, clientAddress, from, channel, host);
            }

            if (head.Contains(" QUIT "))
            {
                // A quit has no channel; its text is the reason.
                var message = stream.Extract("QUIT ", "", 0).TrimStart(':');
                if (OnQuit != null)
                    OnQuit(clientId, clientAddress, from, "", host, message);
            }

            // Numeric 451 means the server considers this client unregistered, so the stored
            // credentials are sent again.
            if (head.Contains(" 451 "))
            {
                Login();
            }

            // Numeric 353 is a names reply. The text after the first " :" is split on spaces into
            // nicks, which may keep their mode prefixes such as '@'.
            if (head.Contains(" 353 "))
            {
                var userList = stream.Extract(" :", "", 0).Split(' ');
                if (OnUserListRetrieval != null)
                    OnUserListRetrieval(clientId, clientAddress, userList);
            }

            // Numeric 322 is a channel list entry. The channel is read after " #" without the '#',
            // and the text up to " :" is the user count.
            if (head.Contains(" 322 "))
            {
                var channel = stream.Extract(" #", " ", 0);
                var userList = stream.Extract(channel + " ", " :", 0);
                _channelList.Add(channel);
                if (OnUserInChannelListRetrieval != null)
                    OnUserInChannelListRetrieval(clientId, clientAddress, channel, userList);
            }

            // Numeric 323 ends the channel list, which is raised with the channels of the 322 lines
            // before it.
            if (head.Contains(" 323 "))
            {
                if (OnChannelListRetrieval != null)
                    OnChannelListRetrieval(clientId, clientAddress, _channelList.ToArray());
                _channelList.Clear();
            }

            // End of MOTD (376), or no MOTD (422), is the last reply to registration; a server sends
            // one of the two.
            if (head.Contains(" 376 ") || head.Contains(" 422 "))
            {
                if (OnLogin != null)
                    OnLogin(clientId, clientAddress);
            }
        }

        #endregion

        #region Commands

        #region Connection

        public void Login()
        {
            // Uses the fields as they are now, and sends "localhost" as host when the socket has
            // no address yet.
            Login(_nickName, _email, (_socket.Address == null ? "localhost" : _socket.Address.ToString()), _realName);
        }

        public void Login(string nick, string mail, string host, string name)
        {
            ChangeNick(nick);
            // This half-second pause separates NICK from USER and blocks the calling thread, which
            // may be the socket's receive thread when reached via 451.
            Thread.Sleep(500);
            var username = $"USER {mail.Extract("", "@", 0)} \"{mail.ExtractFromRight("@")}\" \"{host}\" :{name}" + "\r\n";
            _socket.Send(username);

            //Update the current credentials to the login ones.
            _email = mail;
            _realName = name;
        }

        public void ChangeNick(string newNickName)
        {
            // Spaces separate IRC parameters, so they become underscores on the wire. The stored
            // nick keeps its original spaces.
            _socket.Send($"NICK {newNickName.Replace(" ", "_")}\r\n");
            _nickName = newNickName;
        }

        public void Join(string channelName, string key)
        {
            // An empty key still leaves a trailing space before CRLF.
            _socket.Send($"JOIN {channelName.Replace(" ", "_")} {key}\r\n");
        }

        public void Part(string channelName)
        {
            _socket.Send($"PART {channelName.Replace(" ", "_")}\r\n");
        }

        public void Mode(string flag, string channelName, string nickName)
        {
            // The flag is sent as given, for example "+o", between channel and nick.
            _socket.Send($"MODE {channelName.Replace(" ", "_")} {flag} {nickName}\r\n");
        }

        public void UserIp(string nick)
        {
            _socket.Send($"USERIP {nick.Replace(" ", "_")}\r\n");
        }

        #endregion

        #region Chat

        public void SendAction(string message, string target)
        {
            // An action is a CTCP ACTION inside a PRIVMSG.
            _socket.Send($"PRIVMSG {target.Replace(" ", "_")} :\u0001ACTION {message}\u0001\r\n");
        }

        public void SendMessage(string message, string target)
        {
            _socket.Send($"PRIVMSG {target.Replace(" ", "_")} :{message}\r\n");
        }

        public void SendNotice(string message, string target)
        {
            _socket.Send($"NOTICE {target.Replace(" ", "_")} :{message}\r\n");
        }

        #endregion

        #region Server

        public void Kick(string target, string channel, string reason)
        {
            // Text after " :" is a trailing parameter, so the reason may contain spaces. The same
            // applies to every message and reason sent with " :".
            _socket.Send("KICK " + channel.Replace(" ", "_") + " " + target.Replace(" ", "_") + " :" + reason + "\r\n");
        }

        public void RequestUsersOfChannelList(string channel)
        {
            _socket.Send($"NAMES {channel.Replace(" ", "_")}\r\n");
        }

        public void Quit(string reason)
        {
            _socket.Send($"QUIT :{reason}\r\n");
        }

        #endregion

        #region Admin

        public void Kill(string target, string reason)
        {
            _socket.Send($"KILL {target.Replace(" ", "_")} :{reason}\r\n");
        }

        public void ForceJoin(string target, string channel)
        {
            _socket.Send($"SAJOIN {target.Replace(" ", "_")} {channel.Replace(" ", "_")}\r\n");
        }

        public void AdminLogin(string user, string password)
        {
            // User and password are sent unchanged, so a space in either shifts the parameters.
            _socket.Send($"OPER {user} {password}\r\n");
        }

        public void ForceRealNameChange(string nick, string newRealName)
        {
            // The new real name is not prefixed with ':', so only its first word forms the
            // parameter.
            _socket.Send($"CHGNAME {nick.Replace(" ", "_")} {newRealName}\r\n");
        }

        public void ForceHostChange(string nick, string newHost)
        {
            _socket.Send($"CHGHOST {nick.Replace(" ", "_")} {newHost}\r\n");
        }

        public void ForceRehash()
        {
            _socket.Send($"REHASH\r\n");
        }

        public void RequestChannelList()
        {
            _socket.Send($"LIST\r\n");
        }

        #endregion

        /// <summary>
        /// A literal IP is used directly. Anything that does not parse is resolved through DNS, and
        /// the first returned address is taken.
        /// </summary>
        public void Connect(string address, int port)
        {
            IPAddress ipAddress;
            try
            {
                //Maybe a ip address was given.
                ipAddress = IPAddress.Parse(address);
            }
            catch (Exception)
            {
                //A server name was given, the domain then needs to be resolved.
                ipAddress = Dns.GetHostEntry(address).AddressList.FirstOrDefault();
            }

            // Address and port must be set before Start, because Start opens the connection with
            // them.
            _socket.Address = ipAddress;
            _socket.Port = port;
            _socket.Start();
        }

        #endregion

        #region Event Delegates

        /// <summary>
        /// Representing the delegate signature for IRC channel list retrieval. A disclaimer, this is still more of a crappy procedure.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="channelList">The channel list.</param>
        public delegate void ChannelList(Guid identifier, IPAddress clientAddress, string[] channelList);

        /// <summary>
        /// Representing the delegate signature for IRC connect event.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        public delegate void Connected(Guid identifier, IPAddress clientAddress);

        /// <summary>
        /// Representing the delegate signature for IRC disconnect event.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        public delegate void Disconnected(Guid identifier, IPAddress clientAddress);

        /// <summary>
        /// Representing the delegate signature for IRC 'ping' command.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="key">The key sent along with the ping.</param>
        public delegate void Ping(Guid identifier, IPAddress clientAddress, string key);

        /// <summary>
        /// Representing the delegate signature for IRC raw-streaming (unfiltered messages).
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="stream">The command stream that has been received.</param>
        public delegate void RawStream(Guid identifier, IPAddress clientAddress, string stream);

        /// <summary>
        /// Representing the delegate signature for IRC action command.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="from">The from.</param>
        /// <param name="target">The target.</param>
        /// <param name="host">The host.</param>
        /// <param name="message">The message.</param>
        /// <param name="mail">The mail.</param>
        public delegate void UserAction(Guid identifier, IPAddress clientAddress, string from, string target, string host, string message, string mail);

        /// <summary>
        /// Representing the delegate signature for IRC invite command.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="nickName">The nick name.</param>
        /// <param name="channel">The channel.</param>
        /// <param name="fromNick">From nick.</param>
        /// <param name="fromHost">From host.</param>
        public delegate void UserInvites(Guid identifier, IPAddress clientAddress, string nickName, string channel, string fromNick, string fromHost);

        /// <summary>
        /// Representing the delegate signature for the IRC join command.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="nickName">The nick name.</param>
        /// <param name="channel">The channel.</param>
        /// <param name="host">The host.</param>
        public delegate void UserJoins(Guid identifier, IPAddress clientAddress, string nickName, string channel, string host);

        /// <summary>
        /// Representing the delegate signature for the IRC kick command.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="nickName">The kicked nick name.</param>
        /// <param name="channel">The channel.</param>
        /// <param name="fromNick">The nick name of the kicker.</param>
        /// <param name="fromHost">The from host.</param>
        public delegate void UserKicked(Guid identifier, IPAddress clientAddress, string nickName, string channel, string fromNick, string fromHost);

        /// <summary>
        /// Representing the delegate signature for IRC user list retrieval. A disclaimer, this is still more of a crappy procedure.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="userList">The user list.</param>
        public delegate void UserList(Guid identifier, IPAddress clientAddress, string[] userList);

        /// <summary>
        /// Representing the delegate signature for IRC user login event.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        public delegate void UserLoggedIn(Guid identifier, IPAddress clientAddress);

        /// <summary>
        /// Representing the delegate signature for the IRC message command.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="from">The sender nick name.</param>
        /// <param name="target">The target.</param>
        /// <param name="host">The host.</param>
        /// <param name="message">The message.</param>
        /// <param name="mail">The mail.</param>
        public delegate void UserMessage(Guid identifier, IPAddress clientAddress, string from, string target, string host, string message, string mail);

        /// <summary>
        /// Representing the delegate signature for IRC notice command.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="from">The from.</param>
        /// <param name="target">The target.</param>
        /// <param name="host">The host.</param>
        /// <param name="message">The message.</param>
        /// <param name="mail">The mail.</param>
        public delegate void UserNotice(Guid identifier, IPAddress clientAddress, string from, string target, string host, string message, string mail);

        /// <summary>
        /// Representing the delegate signature for IRC part command.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="nickName">The nick name.</param>
        /// <param name="channel">The channel.</param>
        /// <param name="host">The host.</param>
        public delegate void UserParts(Guid identifier, IPAddress clientAddress, string nickName, string channel, string host);

        /// <summary>
        /// Representing the delegate signature for IRC quit command.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="nickName">The nick name.</param>
        /// <param name="channel">The channel.</param>
        /// <param name="host">The host.</param>
        /// <param name="message">The message.</param>
        public delegate void UserQuits(Guid identifier, IPAddress clientAddress, string nickName, string channel, string host, string message);

        /// <summary>
        /// Representing the delegate signature for IRC command 322.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="clientAddress">The client address.</param>
        /// <param name="channel">The channel.</param>
        /// <param name="users">The users.</param>
        public delegate void UsersOfChannel(Guid identifier, IPAddress clientAddress, string channel, string users);

        #endregion

        #region Events

        /// <summary>
        /// Occurs when [on channel list retrieval].
        /// </summary>
        public event ChannelList OnChannelListRetrieval;

        /// <summary>
        /// Occurs when [on connect].
        /// </summary>
        public event Connected OnConnect;

        /// <summary>
        /// Occurs when [on disconnect].
        /// </summary>
        public event Disconnected OnDisconnect;

        /// <summary>
        /// Occurs when [on ping].
        /// </summary>
        public event Ping OnPing;

        /// <summary>
        /// Occurs when [on raw stream].
        /// </summary>
        public event RawStream OnRawStream;

        /// <summary>
        /// Occurs when [on action].
        /// </summary>
        public event UserAction OnAction;

        /// <summary>
        /// Occurs when [on invite].
        /// </summary>
        public event UserInvites OnInvite;

        /// <summary>
        /// Occurs when [on join].
        /// </summary>
        public event UserJoins OnJoin;

        /// <summary>
        /// Occurs when [on kick].
        /// </summary>
        public event UserKicked OnKick;

        /// <summary>
        /// Occurs when [on user list retrieval].
        /// </summary>
        public event UserList OnUserListRetrieval;

        /// <summary>
        /// Occurs when [on login].
        /// </summary>
        public event UserLoggedIn OnLogin;

        /// <summary>
        /// Occurs when [on message].
        /// </summary>
        public event UserMessage OnMessage;

        /// <summary>
        /// Occurs when [on notice].
        /// </summary>
        public event UserNotice OnNotice;

        /// <summary>
        /// Occurs when [on part].
        /// </summary>
        public event UserParts OnPart;

        /// <summary>
        /// Occurs when [on quit].
        /// </summary>
        public event UserQuits OnQuit;

        /// <summary>
        /// Occurs when [on channel in user list retrieval].
        /// </summary>
        public event UsersOfChannel OnUserInChannelListRetrieval;

        #endregion
    }
}
