/*
 * Connects an IrcClient over a TCP Client, prints raw lines, joins and messages, joins a channel
 * and says hello, then quits when Enter is pressed. The handlers are attached before Connect, so
 * the first lines from the server are printed too. OnLogin runs on the client's side and sets a
 * ManualResetEvent, which Main waits on for up to 30 seconds before it joins. Shutdown sends QUIT,
 * waits briefly and then stops the socket.
 */
namespace taltaTro.Hurricane.Net.Examples
{
    using System;
    using System.Threading;
    using Protocols.Irc;
    using Protocols.Tcp;

    /// <summary>
    /// Connects to an IRC server, logs in, joins a channel, says hello and prints what arrives
    /// until Enter is pressed.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Host, port and nick are required; the channel is the optional fourth argument.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: mono IrcExample.exe <host> <port> <nick> [channel]");
                return;
            }

            var channel = args.Length > 3 ? args[3] : "#hurricane";
            // Starts unset and is set only by the OnLogin handler below.
            var loggedIn = new ManualResetEvent(false);
            var irc = new IrcClient(new Client())
                      {
                          NickName = args[2],
                          Email = args[2] + "@example.org",
                          RealName = "Hurricane example"
                      };

            irc.OnRawStream += (identifier, address, line) => Console.WriteLine("raw  " + line);
            irc.OnJoin += (identifier, address, nick, joined, host) => Console.WriteLine("join {0} joined {1}", nick, joined);
            irc.OnMessage += (identifier, address, from, target, host, message, mail) => Console.WriteLine("msg  {0} to {1}: {2}", from, target, message);
            irc.OnLogin += (identifier, address) => loggedIn.Set();

            // int.Parse throws a FormatException when the port argument is not a number.
            irc.Connect(args[0], int.Parse(args[1]));
            irc.Login();
            // A timeout is only reported, and the program goes on to join and send anyway.
            if (!loggedIn.WaitOne(TimeSpan.FromSeconds(30)))
            {
                Console.WriteLine("The server did not confirm the login.");
            }

            irc.Join(channel, "");
            irc.SendMessage("Hello from the Hurricane example", channel);
            Console.WriteLine("Press Enter to quit.");
            Console.ReadLine();
            irc.Quit("Bye");
            // The half second gives the QUIT line time to be written before Socket.Stop closes the
            // connection.
            Thread.Sleep(500);
            irc.Socket.Stop();
        }
    }
}
