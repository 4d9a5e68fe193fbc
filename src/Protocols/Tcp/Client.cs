namespace taltaTro.Hurricane.Net.Protocols.Tcp
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Entities;

    /// <summary>
    /// Implements a tcp client
    /// </summary>
    public class Client : Entity, ISocket
    {
        #region Fields

        /// <summary>
        /// The _tcp client
        /// </summary>
        private TcpClient _tcpClient;

        /// <summary>
        /// The _network stream
        /// </summary>
        private NetworkStream _networkStream;

        /// <summary>
        /// The _is started
        /// </summary>
        private bool _isStarted;

        /// <summary>
        /// The _is connected
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// The _is pre initialized TCP client
        /// </summary>
        private readonly bool _isPreInitializedTcpClient;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Client" /> class.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="port">The port.</param>
        public Client(string address, int port)
        {
            _isConnected = false;
            // Takes the first resolved address; an unresolvable name throws from Dns here, and an
            // empty result leaves Address null.
            Address = Dns.GetHostAddresses(address).FirstOrDefault();
            Port = port;
            BufferSize = 4096;
            Timeout = 30000;
            InitializeClient();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Client" /> class.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="port">The port.</param>
        public Client(IPAddress address, int port)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            _isConnected = false;
            Address = address;
            Port = port;
            BufferSize = 4096;
            Timeout = 30000;
            InitializeClient();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Client" /> class.
        /// </summary>
        /// <param name="tcpClient">The TCP client.</param>
        public Client(TcpClient tcpClient)
        {
            // Set before the null check so an accepted connection never connects again in Start.
            _isPreInitializedTcpClient = true;
            if (tcpClient == null)
            {
                throw new ArgumentNullException("tcpClient");
            }

            if (tcpClient.Client.RemoteEndPoint != null)
            {
                RemoteEndPoint = tcpClient.Client.RemoteEndPoint;
                Address = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address;
                Port = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Port;
            }
            _isConnected = tcpClient.Connected;
            BufferSize = 4096;
            Timeout = 30000;
            _tcpClient = tcpClient;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Client" /> class.
        /// </summary>
        public Client()
        {
            BufferSize = 4096;
            Timeout = 30000;
            InitializeClient();
        }

        /// <summary>
        /// Initializes the client.
        /// </summary>
        private void InitializeClient()
        {
            // An existing TcpClient is kept, so Start reuses the same instance.
            _tcpClient = _tcpClient ?? new TcpClient();
        }

        /// <summary>
        /// The finalizer calls the full Dispose, which can raise the disconnected event on the
        /// finalizer thread.
        /// </summary>
        ~Client()
        {
            Dispose();
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when the remote tcp endpoint disconnected from the listener.
        /// </summary>
        public event EventHandler<SocketEventArgs> RemoteEndpointHasDisconnected;

        /// <summary>
        /// Occurs when data has been arrived from the perring network.
        /// </summary>
        public event EventHandler<SocketDataEventArgs> DataHasArrived;

        /// <summary>
        /// Occurs when the remote endpoint was connected succesfully.
        /// </summary>
        public event EventHandler<SocketEventArgs> RemoteEndpointHasConnected;

        /// <summary>
        /// Occurs when the remote endpoint was not connectable.
        /// </summary>
        public event EventHandler<SocketEventArgs> RemoteEndpointUnreachable;

        #endregion

        #region Properties

        #region ISocket Members

        /// <summary>
        /// Gets a value indicating whether this instance is client running.
        /// </summary>
        /// <value><c>true</c> if this instance is client running; otherwise, <c>false</c>.</value>
        public bool IsRunning
        {
            // Running needs a stream, a started flag and a live TcpClient; StopClient and Dispose
            // each clear at least one of these.
            get { return (_networkStream != null) && _isStarted && (_tcpClient != null) && (_tcpClient.Connected); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value><c>true</c> if this instance is disposed; otherwise, <c>false</c>.</value>
        public bool IsDisposed { get; set; }


        /// <summary>
        /// Gets or sets the size of the buffer.
        /// </summary>
        /// <value>The size of the buffer.</value>
        public int BufferSize { get; set; }

        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        /// <value>The timeout.</value>
        public int Timeout { get; set; }

        /// <summary>
        /// Gets the IP address.
        /// </summary>
        /// <value>The IP address.</value>
        public IPAddress Address { get; set; }

        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; set; }

        /// <summary>
        /// Gets the remote end point.
        /// </summary>
        /// <value>The remote end point.</value>
        public EndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Determines if the tcp client has to transmit immediatly.
        /// </summary>
        public bool DelayedTransmission
        {
            // DelayedTransmission is the inverse of NoDelay: true leaves Nagle batching on.
            get { return !_tcpClient.NoDelay; }
            set { _tcpClient.NoDelay = !value; }
        }

        #endregion

        #endregion

        #region ISocket Members

        #region On, Send, Start, Stop

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            if (_isPreInitializedTcpClient)
            {
                // An accepted client is already connected, so the worker only opens the stream and
                // starts reading.
                ThreadPool.QueueUserWorkItem(BackgroundWorkerDoWork);
            }
            else
            {
                Start(Address, Port);
            }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="port">The port.</param>
        public void Start(string address, int port)
        {
            var newIpAddress = IPAddress.Any;

            // A literal IP is used as given; otherwise the name is resolved and the first address
            // taken.
            Address = IPAddress.TryParse(address, out newIpAddress)
                          ? newIpAddress
                          : Dns.GetHostAddresses(address).FirstOrDefault();
            Start(Address, port);
        }

        /// <summary>
        /// Starts the specified IP address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="port">The port.</param>
        public void Start(IPAddress address, int port)
        {
            Address = address;
            Port = port;
            InitializeClient();

            // Connecting runs on a pool thread, so Start returns before the connection exists;
            // Send waits for it.
            ThreadPool.QueueUserWorkItem(BackgroundWorkerDoWork);
        }

        /// <summary>
        /// Background worker work.
        /// </summary>
        /// <param name="state">The state.</param>
        private void BackgroundWorkerDoWork(object state)
        {
            // Background starts never throw; failure is reported by the unreachable event and by
            // disposal.
            StartClient(false);
        }

        /// <summary>
        /// Starts the client.
        /// </summary>
        private void StartClient(bool throwEx = true)
        {
            try
            {
                // An accepted client is already connected, so Connect is skipped and only the
                // stream is set up.
                if (!_isConnected)
                {
                    _tcpClient.Connect(Address, Port);
                    _isConnected = true;
                    RemoteEndPoint = _tcpClient.Client.RemoteEndPoint;
                }
            }
            catch (Exception exception)
            {
                if (throwEx)
                {
                    if (RemoteEndpointUnreachable != null)
                    {
                        RemoteEndpointUnreachable(this, new SocketEventArgs(this, EntityIdentifier));
                    }

                    throw new InvalidOperationException(
                        string.Format("Could not connect to '{0}' on port '{1}'.", Address, Port),
                        exception);
                }

                if (RemoteEndpointUnreachable != null)
                {
                    RemoteEndpointUnreachable(this, new SocketEventArgs(this, EntityIdentifier));
                }

                // A failed background connect disposes the client, so this instance cannot be
                // started again.
                Dispose();
                return;
            }

            _networkStream = _tcpClient.GetStream();
            _isStarted = true;

            if (RemoteEndpointHasConnected != null)
            {
                RemoteEndpointHasConnected(this, new SocketEventArgs(this, EntityIdentifier));
            }

            // The connected event fires before the first read is posted, so handlers can subscribe
            // to data in time.
            DoRead();
        }

        /// <summary>
        /// Does the read.
        /// </summary>
        private void DoRead()
        {
            var socketReaderInfo = new SocketReaderInfo
                                   {
                                       Data = new Byte[BufferSize],
                                       NetworkStream = _networkStream
                                   };
            if (socketReaderInfo.NetworkStream != null)
            {
                socketReaderInfo.NetworkStream.BeginRead(socketReaderInfo.Data,
                                                         0,
                                                         socketReaderInfo.Data.Length,
                                                         DoReadAsync,
                                                         socketReaderInfo);
            }
        }

        /// <summary>
        /// Executed when data from stream has been read async.
        /// </summary>
        /// <param name="asyncResult">The result.</param>
        private void DoReadAsync(IAsyncResult asyncResult)
        {
            try
            {
                var socketReaderInfo = (SocketReaderInfo)asyncResult.AsyncState;
                var stream = socketReaderInfo.NetworkStream;

                if (stream.CanRead)
                {
                    var receivedBytes = stream.EndRead(asyncResult);

                    // A zero-byte read means the peer closed the connection, so the client stops.
                    if (receivedBytes > 0)
                    {
                        var trimmedData = new Byte[receivedBytes];
                        Array.Copy(socketReaderInfo.Data, 0, trimmedData, 0, receivedBytes);

                        // The next read is posted before the data event fires, so a slow handler
                        // does not delay receiving.
                        DoRead();

                        var args = new SocketDataEventArgs(Encoding.Default.GetString(trimmedData),
                                                           trimmedData,
                                                           this,
                                                           EntityIdentifier,
                                                           _tcpClient.Client.RemoteEndPoint);
                        if (DataHasArrived != null)
                        {
                            DataHasArrived(this, args);
                        }
                    }
                    else
                    {
                        StopClient();
                    }
                }
                else
                {
                    DoRead();
                }
            }
            catch (Exception exception)
            {
                // Any socket error ends the connection, so the client stops and reports it.
                var socketException = exception.InnerException as SocketException;
                if (socketException != null)
                {
                    StopClient();
                }
            }
        }

        /// <summary>
        /// Sends not ordered the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Send(string message)
        {
            Send(Encoding.Default.GetBytes(message));
        }

        /// <summary>
        /// Executes the in separate thread.
        /// </summary>
        /// <param name="action">The action.</param>
        private static void ExecuteInSeparateThread(Action action)
        {
            new Task(action).Start();
        }

        /// <summary>
        /// Sends the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        public void Send(Byte[] data)
        {
            // Waits up to Timeout milliseconds (30000 by default) for the connection; the polling
            // task gives up with the wait.
            if (!IsRunning)
            {
                var waited = Stopwatch.StartNew();
                var task = new Task(() =>
                                    {
                                        while (!IsRunning && waited.ElapsedMilliseconds < Timeout)
                                        {
                                            System.Threading.Thread.Sleep(50);
                                        }
                                    });
                task.Start();
                task.Wait(Timeout);
            }

            // Dispose and throw only when there is no stream; otherwise the code goes on to the
            // write.
            if (!IsRunning && (_networkStream == null))
            {
                Dispose();
                throw new InvalidOperationException("You have to connect the client first");
            }

            if (!_networkStream.CanWrite)
            {
                var waited = Stopwatch.StartNew();
                Task.Factory.StartNew(() =>
                                      {
                                          while (!_networkStream.CanWrite && waited.ElapsedMilliseconds < Timeout)
                                          {
                                              System.Threading.Thread.Sleep(50);
                                          }
                                      }).Wait(Timeout);
            }
            if (!_networkStream.CanWrite)
            {
                throw new InvalidOperationException("Can not write data to stream.");
            }
            // A synchronous write, so the caller blocks until the data is handed to the stream.
            _networkStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        private void StopClient()
        {
            // The flag is cleared before the event fires, so the disconnect is raised only once;
            // with no handler attached, the flag stays set.
            if (_isStarted && RemoteEndpointHasDisconnected != null)
            {
                _isStarted = false;
                RemoteEndpointHasDisconnected(this, new SocketEventArgs(this, EntityIdentifier));
            }
            if (_tcpClient != null)
            {
                _tcpClient.Close();
                // A closed TcpClient can't connect again, so a later Start makes a new one.
                _tcpClient = null;
                _isConnected = false;
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            StopClient();
        }

        #endregion

        #region Disposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;

            StopClient();
            // The stream is cleared after StopClient so IsRunning reads false from then on.
            _networkStream = null;
            DataHasArrived = null;
            RemoteEndpointHasConnected = null;
            RemoteEndpointHasDisconnected = null;
            _tcpClient = null;
        }

        #endregion

        #endregion
    }
}
