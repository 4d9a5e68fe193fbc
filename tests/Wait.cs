/*
 * Supplies a five-second cap for every wait and a way to pick a loopback port that is currently
 * unused.
 */
namespace taltaTro.Hurricane.Net.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;
    using Xunit;

    /// <summary>
    /// Bounded waits on what the event handlers collect, and free loopback ports.
    /// </summary>
    internal static class Wait
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        public static T For<T>(BlockingCollection<T> items)
        {
            T item;
            // A missing event becomes a test failure instead of a hang.
            Assert.True(items.TryTake(out item, Timeout), "Nothing arrived in time.");
            return item;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a port. The listener stops before the method returns, so
            // another process could take the port before the test binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
