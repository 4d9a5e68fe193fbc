namespace taltaTro.Hurricane.Net.Protocols.Tcp
{
    using System;
    using System.Net;
    using Entities;

    /// <summary>
    /// Event args for socket data
    /// </summary>
    public class SocketDataEventArgs : EventArgs
    {
        /// <summary>
        /// The socket
        /// </summary>
        public readonly ISocket Socket;

        /// <summary>
        /// The remote end point
        /// </summary>
        public readonly EndPoint RemoteEndPoint;

        /// <summary>
        /// The identifier
        /// </summary>
        public Guid Identifier;

        /// <summary>
        /// The bytes received in this read only; a TCP message can arrive spread over several
        /// events.
        /// </summary>
        public readonly byte[] Data;

        /// <summary>
        /// Message is Data decoded with the system ANSI code page.
        /// </summary>
        public readonly string Message;

        public SocketDataEventArgs(string message, byte[] data, ISocket socket, Guid identifier, EndPoint remoteEndPoint)
        {
            Message = message;
            Data = data;
            Socket = socket;
            Identifier = identifier;
            RemoteEndPoint = remoteEndPoint;
        }
    }
}
