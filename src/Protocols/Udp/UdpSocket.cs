namespace taltaTro.Hurricane.Net.Protocols.Udp
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using Entities;
    using Tcp;

    /// <summary>
    /// Implements a UDP socket
    /// </summary>
    public class UdpSocket : Entity, ISocket
    {
        /// <summary>
        /// The _ip end point
        /// </summary>
        private IPEndPoint _ipEndPoint;

        /// <summary>
        /// The _socket
        /// </summary>
        private Socket _socket;


        /// <summary>
        /// Initializes a new instance of the <see cref="UdpSocket" /> class.
        /// </summary>
        public UdpSocket()
        {
            BufferSize = 4096;
        }

        #region ISocket Members

        /// <summary>
        /// Occurs when [remote endpoint has connected].
        /// </summary>
        public event EventHandler<SocketEventArgs> RemoteEndpointHasConnected;

        /// <summary>
        /// Occurs when [remote endpoint has disconnected].
        /// </summary>
        public event EventHandler<SocketEventArgs> RemoteEndpointHasDisconnected;

        /// <summary>
        /// Occurs when [data has arrived].
        /// </summary>
        public event EventHandler<SocketDataEventArgs> DataHasArrived;

        /// <summary>
        /// Occurs when [remote endpoint unreachable].
        /// </summary>
        public event EventHandler<SocketEventArgs> RemoteEndpointUnreachable;

        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; set; }

        /// <summary>
        /// Gets the IP address.
        /// </summary>
        /// <value>The IP address.</value>
        public IPAddress Address { get; set; }

        /// <summary>
        /// Gets the remote end point.
        /// </summary>
        /// <value>The remote end point.</value>
        public EndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Determines if the tcp client has to transmit immediatly.
        /// </summary>
        public bool DelayedTransmission { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is client running.
        /// </summary>
        /// <value><c>true</c> if this instance is client running; otherwise, <c>false</c>.</value>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value><c>true</c> if this instance is disposed; otherwise, <c>false</c>.</value>
        public bool IsDisposed { get; set; }

        /// <summary>
        /// Gets the flags that indicates if the remote endpoint is connected
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Gets or sets the size of the buffer.
        /// </summary>
        /// <value>The size of the buffer.</value>
        public int BufferSize { get; set; }


        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            IsConnected = false;
            // Port 0 is rejected, so the socket never binds to a port the system picks.
            if (Port == 0)
            {
                throw new ArgumentException("Port not set");
            }

            IsRunning = true;

            _ipEndPoint = new IPEndPoint(Address, Port);
            // Any with port 0 marks "no peer yet"; the first datagram replaces it in
            // ReceiveDataAsync.
            RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

            _socket = new Socket(_ipEndPoint.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // ReuseAddress lets several sockets bind the same local port.
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.Bind(_ipEndPoint);
            DoRead();
        }

        /// <summary>
        /// Does the read.
        /// </summary>
        private void DoRead()
        {
            // BeginReceiveFrom takes the endpoint by ref, so a local copy is passed.
            var newClientEndpoint = RemoteEndPoint;

            var socketReaderInfo = new SocketReaderInfo
                                   {
                                       Data = new byte[BufferSize],
                                       Socket = _socket,
                                       Endpoint = RemoteEndPoint
                                   };

            _socket.BeginReceiveFrom(socketReaderInfo.Data,
                                     0,
                                     socketReaderInfo.Data.Length,
                                     SocketFlags.None,
                                     ref newClientEndpoint,
                                     ReceiveDataAsync,
                                     socketReaderInfo);
        }

        /// <summary>
        /// Executeds when data was arrived via BeginReceive(Async)
        /// </summary>
        /// <param name="asyncResult">The asynchronous result.</param>
        private void ReceiveDataAsync(IAsyncResult asyncResult)
        {
            try
            {
                // Once Stop clears the flag, a pending receive finishes here and the read loop
                // ends.
                if (!IsRunning)
                {
                    return;
                }

                var socketReaderInfo = (SocketReaderInfo)asyncResult.AsyncState;
                var socket = socketReaderInfo.Socket;
                var endpoint = socketReaderInfo.Endpoint;

                var receivedBytes = socket.EndReceiveFrom(asyncResult, ref endpoint);

                var ipEndpoint = (IPEndPoint)RemoteEndPoint;
                // Only the first sender becomes the peer; Send without an endpoint then goes to
                // that address.
                if (!IsConnected && ipEndpoint.Address == IPAddress.Any && ipEndpoint.Port == 0)
                {
                    RemoteEndPoint = endpoint;
                    if (RemoteEndpointHasConnected != null)
                    {
                        RemoteEndpointHasConnected(this, new SocketEventArgs(this, EntityIdentifier));
                    }

                    IsConnected = true;
                }

                if (receivedBytes > 0)
                {
                    var trimmedData = new byte[receivedBytes];
                    Array.Copy(socketReaderInfo.Data, 0, trimmedData, 0, receivedBytes);

                    if (DataHasArrived != null)
                    {
                        DataHasArrived(this,
                                       new SocketDataEventArgs(Encoding.Default.GetString(trimmedData),
                                                               trimmedData,
                                                               this,
                                                               EntityIdentifier,
                                                               endpoint));
                    }
                }

                // The next receive is posted only after the handlers return.
                DoRead();
            }
            catch (Exception exception)
            {
                // A failed receive, such as from an unreachable peer, is reported; neither it nor a
                // handler that throws ends receiving while the socket runs.
                if (exception is SocketException && RemoteEndpointUnreachable != null)
                {
                    RemoteEndpointUnreachable(this, new SocketEventArgs(this, EntityIdentifier));
                }

                if (IsRunning)
                {
                    DoRead();
                }
            }
        }

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Send(string message)
        {
            Send(message, RemoteEndPoint);
        }

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="endPoint">The end point.</param>
        public void Send(string message, EndPoint endPoint)
        {
            Send(Encoding.Default.GetBytes(message), endPoint);
        }

        /// <summary>
        /// Sends the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        public void Send(Byte[] data)
        {
            Send(data, RemoteEndPoint);
        }

        /// <summary>
        /// Sends the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="endPoint">The end point.</param>
        public void Send(Byte[] data, EndPoint endPoint)
        {
            var ipEndpoint = endPoint as IPEndPoint;
            if (ipEndpoint != null)
            {
                // Broadcast has to be enabled per send, or sending to the broadcast address fails.
                if (IPAddress.Broadcast.Equals(ipEndpoint.Address))
                {
                    _socket.EnableBroadcast = true;
                }
                else
                {
                    _socket.EnableBroadcast = false;
                }
            }

            // The send completes asynchronously, so errors are swallowed in SendDataAsync rather
            // than thrown to the caller.
            _socket.BeginSendTo(data, 0, data.Length, SocketFlags.None, endPoint, SendDataAsync, _socket);
        }

        /// <summary>
        /// Sends the data async.
        /// </summary>
        /// <param name="asyncResult">The result.</param>
        private void SendDataAsync(IAsyncResult asyncResult)
        {
            try
            {
                if (!IsRunning)
                {
                    return;
                }

                var socket = (Socket)asyncResult.AsyncState;

                socket.EndSendTo(asyncResult);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;
            IsConnected = false;
            // Disposing the socket ends any pending BeginReceiveFrom, which then returns in the
            // callback. Before Start, or after Dispose, there is no socket.
            if (_socket != null)
            {
                _socket.Dispose();
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;

            Stop();

            DataHasArrived = null;
            RemoteEndpointHasConnected = null;
            RemoteEndpointHasDisconnected = null;
            RemoteEndpointUnreachable = null;
            _socket = null;
        }

        #endregion
    }
}
