using System;
using System.Net;
using taltaTro.Hurricane.Net.Protocols.Tcp;

namespace taltaTro.Hurricane.Net.Protocols
{
    /// <summary>
    /// Transport abstraction used by IrcClient: settable endpoint, lifecycle control, raw text or
    /// byte sends, and events for connect, disconnect and incoming data. Address may be null before
    /// a connection is made, and IrcClient's Login allows for that.
    /// </summary>
    public interface ISocket : IDisposable
    {
        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>
        /// The port.
        /// </value>
        int Port { get; set; }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        IPAddress Address { get; set; }

        /// <summary>
        /// Gets the remote end point.
        /// </summary>
        /// <value>
        /// The remote end point.
        /// </value>
        EndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Gets or sets a value indicating whether [delayed transmission].
        /// </summary>
        /// <value>
        /// <c>true</c> if [delayed transmission]; otherwise, <c>false</c>.
        /// </value>
        bool DelayedTransmission { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        bool IsRunning { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        bool IsDisposed { get; }

        /// <summary>
        /// Gets or sets the size of the buffer.
        /// </summary>
        /// <value>
        /// The size of the buffer.
        /// </value>
        int BufferSize { get; set; }

        /// <summary>
        /// Raised when remote endpoint has connected.
        /// </summary>
        event EventHandler<SocketEventArgs> RemoteEndpointHasConnected;

        /// <summary>
        /// Raised when remote endpoint has disconnected.
        /// </summary>
        event EventHandler<SocketEventArgs> RemoteEndpointHasDisconnected;

        /// <summary>
        /// Raised when data has arrived.
        /// </summary>
        event EventHandler<SocketDataEventArgs> DataHasArrived;
        /// <summary>
        /// IrcClient does not subscribe to this event, so a failed connection produces no client
        /// event.
        /// </summary>
        event EventHandler<SocketEventArgs> RemoteEndpointUnreachable;

        /// <summary>
        /// Starts this instance.
        /// </summary>
        void Start();

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        void Send(string message);

        /// <summary>
        /// Sends the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        void Send(byte[] data);

        /// <summary>
        /// Stops this instance.
        /// </summary>
        void Stop();

        /// <summary>
        /// Releases all resources.
        /// </summary>
        void Dispose();
    }
}
