namespace taltaTro.Hurricane.Net.Protocols.Tcp
{
    using System;
    using Entities;

    /// <summary>
    /// Event args for socket events
    /// </summary>
    public class SocketEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the socket.
        /// </summary>
        public ISocket Socket { get; set; }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public Guid Identifier { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SocketEventArgs" /> class.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="identifier">The identifier.</param>
        public SocketEventArgs(ISocket socket, Guid identifier)
        {
            // Identifier is the entity's Guid, which the listener uses to find and remove clients.
            Socket = socket;
            Identifier = identifier;
        }
    }
}
