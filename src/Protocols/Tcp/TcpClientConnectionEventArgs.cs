namespace taltaTro.Hurricane.Net.Protocols.Tcp
{
    using System;
    using System.Net.Sockets;

    /// <summary>
    /// Event args for tcp connections events
    /// </summary>
    public class TcpClientConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the client.
        /// </summary>
        /// <value>The client.</value>
        public TcpClient Client { get; set; }
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public Guid Identifier { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [close connection].
        /// </summary>
        /// <value><c>true</c> if [close connection]; otherwise, <c>false</c>.</value>
        public bool CloseConnection { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpClientConnectionEventArgs" /> class.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="identifier">The identifier.</param>
        public TcpClientConnectionEventArgs(TcpClient client, Guid identifier)
        {
            // This is the raw TcpClient; closing it directly bypasses the wrapping Client.
            this.Client = client;
            Identifier = identifier;
        }
    }
}
