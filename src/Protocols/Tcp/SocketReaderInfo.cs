namespace taltaTro.Hurricane.Net.Protocols.Tcp
{
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Implements the socket reader info class
    /// </summary>
    internal class SocketReaderInfo
    {
        /// <summary>
        /// Gets or sets the network stream.
        /// </summary>
        /// <value>The network stream.</value>
        public NetworkStream NetworkStream { get; set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets the socket.
        /// </summary>
        /// <value>The socket.</value>
        public Socket Socket { get; set; }

        /// <summary>
        /// Gets or sets the endpoint.
        /// </summary>
        /// <value>The endpoint.</value>
        public EndPoint Endpoint { get; set; }
    }
}
