/*
 * Runs the TCP listener and client, and the UDP socket, over loopback. Each event handler adds
 * what it receives to a BlockingCollection, and the test thread takes those items in order with
 * Wait.For. The helpers start a listener on a free port and a client that returns only after its
 * own connect event. The tests cover text and byte exchange, sends to all clients and to one
 * client, disconnect and reconnect, refusal or failure in the connection-request handler, an
 * unreachable endpoint, and how a UDP socket learns its peer.
 */
namespace taltaTro.Hurricane.Net.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Threading;
    using Protocols.Tcp;
    using Protocols.Udp;
    using Xunit;

    public class SocketTests
    {
        /// <summary>
        /// The listener binds to the port that FreePort has just released. Its connect and data
        /// events go into the caller's collections, so the caller reads them in arrival order.
        /// </summary>
        private static Listener StartListener(BlockingCollection<SocketEventArgs> connected, BlockingCollection<SocketDataEventArgs> data)
        {
            var listener = new Listener { Address = IPAddress.Loopback, Port = Wait.FreePort() };
            listener.RemoteEndpointHasConnected += (sender, e) => connected.Add(e);
            listener.DataHasArrived += (sender, e) => data.Add(e);
            listener.Start();
            return listener;
        }

        /// <summary>
        /// When this returns, the client side reports a connection. The listener's own connect
        /// event is still left in the caller's collection, and the caller must consume it.
        /// </summary>
        private static Client StartClient(Client client, BlockingCollection<string> received)
        {
            var connected = new BlockingCollection<SocketEventArgs>();
            client.RemoteEndpointHasConnected += (sender, e) => connected.Add(e);
            client.DataHasArrived += (sender, e) => received.Add(e.Message);
            client.Start();
            Wait.For(connected);
            return client;
        }

        [Fact]
        public void ClientAndListenerExchangeTextAndBytes()
        {
            var connected = new BlockingCollection<SocketEventArgs>();
            var data = new BlockingCollection<SocketDataEventArgs>();
            var disconnected = new BlockingCollection<SocketEventArgs>();
            using (var listener = StartListener(connected, data))
            {
                listener.RemoteEndpointHasDisconnected += (sender, e) => disconnected.Add(e);
                var firstReceived = new BlockingCollection<string>();
                var secondReceived = new BlockingCollection<string>();
                var first = StartClient(new Client("127.0.0.1", listener.Port), firstReceived);
                // Each take happens right after its client starts, so firstId belongs to first and
                // secondId belongs to second.
                var firstId = Wait.For(connected).Identifier;
                var second = StartClient(new Client(IPAddress.Loopback, listener.Port), secondReceived);
                var secondId = Wait.For(connected).Identifier;
                Assert.Equal(2, listener.ClientCount);
                Assert.True(listener.IsClientConnected(firstId));

                first.Send("hello");
                var arrived = Wait.For(data);
                Assert.Equal("hello", arrived.Message);
                Assert.Equal(firstId, arrived.Identifier);
                Assert.Equal(arrived.RemoteEndPoint, listener.GetClient(firstId).RemoteEndPoint);

                second.Send(new byte[] { 1, 2, 3 });
                arrived = Wait.For(data);
                Assert.Equal(new byte[] { 1, 2, 3 }, arrived.Data);
                Assert.Equal(secondId, arrived.Identifier);

                // With no identifier, Send reaches both clients. With an identifier, it reaches
                // only that client. Byte 65 arrives as Message "A". An unknown Guid is expected to
                // throw InvalidOperationException.
                listener.Send("to all");
                Assert.Equal("to all", Wait.For(firstReceived));
                Assert.Equal("to all", Wait.For(secondReceived));

                listener.Send("to second", secondId);
                listener.Send(new byte[] { 65 }, firstId);
                Assert.Equal("to second", Wait.For(secondReceived));
                Assert.Equal("A", Wait.For(firstReceived));
                Assert.Throws<InvalidOperationException>(() => listener.Send("nobody", Guid.NewGuid()));

                first.Stop();
                Assert.Equal(firstId, Wait.For(disconnected).Identifier);
                // The disconnect event can arrive before the client leaves the table, so this
                // polls up to Wait.Timeout instead of checking once.
                Assert.True(SpinWait.SpinUntil(() => !listener.IsClientAvailable(firstId), Wait.Timeout));
                Assert.False(listener.IsClientConnected(firstId));
                Assert.Equal(1, listener.ClientCount);

                // The same stopped Client object is started again. Its new listener-side connect
                // event is taken here, so the next data take reads "again".
                first.Start();
                Wait.For(connected);
                first.Send("again");
                Assert.Equal("again", Wait.For(data).Message);
                first.Stop();
                second.Stop();
            }
        }

        [Fact]
        public void ListenerRefusesClientWhenHandlerClosesConnection()
        {
            var connected = new BlockingCollection<SocketEventArgs>();
            var disconnected = new BlockingCollection<SocketEventArgs>();
            using (var listener = StartListener(connected, new BlockingCollection<SocketDataEventArgs>()))
            {
                // Setting CloseConnection is expected to drop the client without raising
                // RemoteEndpointHasConnected, and Assert.Empty checks this. StartClient still
                // returns, because the client sees its own connection first.
                listener.ConnectionRequestReceived += (sender, e) => e.CloseConnection = true;
                listener.RemoteEndpointHasDisconnected += (sender, e) => disconnected.Add(e);
                var client = StartClient(new Client(IPAddress.Loopback, listener.Port), new BlockingCollection<string>());

                Wait.For(disconnected);
                Assert.True(SpinWait.SpinUntil(() => listener.ClientCount == 0, Wait.Timeout));
                Assert.Empty(connected);
                client.Stop();
            }
        }

        [Fact]
        public void ListenerDropsClientWhenRequestHandlerThrows()
        {
            using (var listener = StartListener(new BlockingCollection<SocketEventArgs>(), new BlockingCollection<SocketDataEventArgs>()))
            {
                var requests = 0;
                listener.ConnectionRequestReceived += (sender, e) =>
                {
                    // The handler runs on the listener's side, so the counter is raised with
                    // Interlocked. The poll expects exactly one request and zero registered
                    // clients.
                    Interlocked.Increment(ref requests);
                    throw new InvalidOperationException();
                };
                // StartClient is not used here, because no connect event is awaited.
                var client = new Client(IPAddress.Loopback, listener.Port);
                client.Start();

                Assert.True(SpinWait.SpinUntil(() => requests == 1 && listener.ClientCount == 0, Wait.Timeout));
                client.Stop();
            }
        }

        [Fact]
        public void ClientReportsUnreachableEndpoint()
        {
            var unreachable = new BlockingCollection<SocketEventArgs>();
            // Nothing listens on this freshly freed port, so the connect fails. The unreachable
            // event should carry the client's EntityIdentifier.
            var client = new Client(IPAddress.Loopback, Wait.FreePort());
            client.RemoteEndpointUnreachable += (sender, e) => unreachable.Add(e);
            client.Start();

            Assert.Equal(client.EntityIdentifier, Wait.For(unreachable).Identifier);
        }

        [Fact]
        public void UdpSocketTakesFirstSenderAsPeer()
        {
            // Starting without a Port is expected to throw ArgumentException. Disposing a socket
            // that never started must not throw.
            Assert.Throws<ArgumentException>(() => new UdpSocket { Address = IPAddress.Loopback }.Start());
            new UdpSocket().Dispose();

            var first = new UdpSocket { Address = IPAddress.Loopback, Port = Wait.FreePort() };
            var second = new UdpSocket { Address = IPAddress.Loopback, Port = Wait.FreePort() };
            var peers = new BlockingCollection<EndPoint>();
            var firstReceived = new BlockingCollection<string>();
            var secondReceived = new BlockingCollection<SocketDataEventArgs>();
            // The connect event fires when the first datagram arrives. Its socket's RemoteEndPoint
            // is expected to be the second socket's address.
            first.RemoteEndpointHasConnected += (sender, e) => peers.Add(e.Socket.RemoteEndPoint);
            first.DataHasArrived += (sender, e) => firstReceived.Add(e.Message);
            // This handler throws, yet the test still expects the later "again" message to arrive
            // at first.
            first.DataHasArrived += (sender, e) => { throw new InvalidOperationException(); };
            second.DataHasArrived += (sender, e) => secondReceived.Add(e);
            first.Start();
            second.Start();
            try
            {
                second.Send("hello", new IPEndPoint(IPAddress.Loopback, first.Port));
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, second.Port), Wait.For(peers));
                Assert.Equal("hello", Wait.For(firstReceived));

                // Send with no endpoint goes to the peer learned from the first datagram.
                first.Send("answer");
                var answer = Wait.For(secondReceived);
                Assert.Equal("answer", answer.Message);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, first.Port), answer.RemoteEndPoint);

                second.Send("again", new IPEndPoint(IPAddress.Loopback, first.Port));
                Assert.Equal("again", Wait.For(firstReceived));
            }
            finally
            {
                // Disposing in finally releases both ports even when an assert fails.
                first.Dispose();
                second.Dispose();
            }
        }
    }
}
