using System;

namespace taltaTro.Hurricane.Net.Protocols.Tcp
{
    /// <summary>
    /// Older client contract. Unlike ISocket, it exposes Address as a read-only string and raises
    /// plain EventHandler connect events without socket details. It also offers Start with address
    /// and port, so the endpoint need not be set beforehand. IrcClient cannot use it directly
    /// because it depends on ISocket.
    /// </summary>
    [Obsolete("This object is obsolete and will be removed in the future. Please refer to the new 'taltaTro.Hurricane.Net.Protocols.Tcp.Client'.")]
    public interface IAsynchronousTcpClient : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        bool IsRunning { get; }

        /// <summary>
        /// Gets the address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        string Address { get; }

        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <value>
        /// The port.
        /// </value>
        int Port { get; }

        /// <summary>
        /// Occurs when [has connected].
        /// </summary>
        event EventHandler HasConnected;

        /// <summary>
        /// Occurs when [has disconnected].
        /// </summary>
        event EventHandler HasDisconnected;

        /// <summary>
        /// Occurs when [data has arrived].
        /// </summary>
        event EventHandler<SocketDataEventArgs> DataHasArrived;

        /// <summary>
        /// Starts this instance.
        /// </summary>
        void Start();

        /// <summary>
        /// Starts the specified address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="port">The port.</param>
        void Start(string address, int port);

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        void Send(string message);

        /// <summary>
        /// Send the specified data.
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
