namespace taltaTro.Hurricane.Net.Protocols.Tcp
{
    using System;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Entities;
    using Extensions;

    /// <summary>
    /// Implements a tcp listener
    /// </summary>
    public class Listener : Entity, ISocket
    {
        /// <summary>
        /// The _tcp listener
        /// </summary>
        private TcpListener _tcpListener;

        /// <summary>
        /// The _back log
        /// </summary>
        private int _backLog;

        /// <summary>
        /// The _delayed transmission
        /// </summary>
        private bool _delayedTransmission;

        /// <summary>
        /// The connected clients
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Client> _clients = new ConcurrentDictionary<Guid, Client>();

        /// <summary>
        /// Thread lock object
        /// </summary>
        private readonly object _padLock = new object();
       

        /// <summary>
        /// Initializes a new instance of the <see cref="Listener" /> class.
        /// </summary>
        public Listener()
        {
            // Accepted clients take this size when they are built; later changes do not reach
            // clients that already exist.
            BufferSize = 4096;
        }

        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; set; }

        /// <summary>
        /// Gets the ip addresses.
        /// </summary>
        /// <value>The ip addresses.</value>
        public IPAddress Address { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value><c>true</c> if this instance is disposed; otherwise, <c>false</c>.</value>
        public bool IsDisposed { get; set; }

        #region ISocket Members

        /// <summary>
        /// Gets or sets the size of the buffer.
        /// </summary>
        /// <value>The size of the buffer.</value>
        public int BufferSize { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value><c>true</c> if this instance is running; otherwise, <c>false</c>.</value>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Gets the client count.
        /// </summary>
        /// <value>The client count.</value>
        public int ClientCount
        {
            get { return _clients.Count; }
        }

        /// <summary>
        /// Occurs when [connection request received].
        /// </summary>
        public event EventHandler<TcpClientConnectionEventArgs> ConnectionRequestReceived;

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
        /// Gets the remote end point.
        /// </summary>
        /// <value>The remote end point.</value>
        public EndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether [delayed transmission].
        /// </summary>
        /// <value><c>true</c> if [delayed transmission]; otherwise, <c>false</c>.</value>
        public bool DelayedTransmission
        {
            get { return _delayedTransmission; }
            set
            {
                _delayedTransmission = value;
                UpdateClientSettings();
            }
        }

        /// <summary>
        /// Updates the client settings.
        /// </summary>
        private void UpdateClientSettings()
        {
            // Change delayed transmission for all connected clients too
            Parallel.ForEach(_clients, (client) =>
                                       {
                                           // This runs in parallel over a concurrent dictionary,
                                           // so clients added during the loop may keep the old
                                           // setting.
                                           client.Value.DelayedTransmission = DelayedTransmission;
                                       });
        }


        #region On, Send, Start, Stop

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // A backlog of 0 is passed to TcpListener.Start, which uses the system's default queue
            // length.
            Start(0);
        }

        /// <summary>
        /// Starts the specified back log number.
        /// </summary>
        /// <param name="backLog">The back log.</param>
        public void Start(int backLog)
        {
            // Address must be set first; a null address makes the TcpListener constructor throw.
            _tcpListener = new TcpListener(Address, Port);
            _backLog = backLog;
            _tcpListener.Start(_backLog);
            IsRunning = true;

            DoBeginAcceptTcpClient();
        }

        /// <summary>
        /// Sends not ordered the specified message to any connected clients.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Send(string message)
        {
            // Clients whose send fails are collected during the parallel loop and removed only
            // afterwards, because RemoveClient changes the dictionary.
            var clientsToRemove = new ConcurrentBag<Guid>();

            Parallel.ForEach(_clients,
                             client =>
                             {
                                 try
                                 {
                                     client.Value.Send(message);
                                 }
                                 catch (Exception)
                                 {
                                     clientsToRemove.Add(client.Value.EntityIdentifier);
                                 }
                             });

            foreach (var identifier in clientsToRemove)
            {
                RemoveClient(identifier);
            }

            //Free memory
            clientsToRemove.Clear();
        }

        /// <summary>
        /// Sends the specified data to any connected clients.
        /// </summary>
        /// <param name="data">The data.</param>
        public void Send(byte[] data)
        {
            var clientsToRemove = new ConcurrentBag<Guid>();
            Parallel.ForEach(_clients, client =>
            {
                try
                {
                    client.Value.Send(data);
                }
                catch (Exception)
                {
                    clientsToRemove.Add(client.Value.EntityIdentifier);
                }
            });

            foreach (var identifier in clientsToRemove)
            {
                RemoveClient(identifier);
            }

            //Free memory
            clientsToRemove.Clear();
        }

        /// <summary>
        /// Sends the specified message to a specified client by its identifer
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="identifier">The identifier.</param>
        public void Send(string message, Guid identifier)
        {
            var client = GetClientByIdentifier(identifier);
            if (client == null)
            {
                throw new InvalidOperationException("Client not found.");
            }

            // A client that is not running is skipped without an error, so the call can return
            // without sending anything.
            if (client.IsRunning)
            {
                client.Send(message);
            }
        }

        /// <summary>
        /// Sends the specified data to a specified client by its identifer
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="identifier">The client identifier.</param>
        public void Send(byte[] data, Guid identifier)
        {
            var client = GetClientByIdentifier(identifier);
            if (client == null)
            {
                throw new InvalidOperationException("Client not found.");
            }

            if (client.IsRunning)
            {
                client.Send(data);
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            Dispose();
        }

        #endregion

        /// <summary>
        /// Does the begin accept TCP client.
        /// </summary>
        private void DoBeginAcceptTcpClient()
        {
            // check for running async methods and return if no async method is available anymore
            if (_tcpListener != null)
            {
                // setup async method and define callback function
                _tcpListener.BeginAcceptTcpClient(DoAcceptTcpClientCallback, _tcpListener);
            }
        }

        /// <summary>
        /// Does the accept TCP client callback.
        /// </summary>
        /// <param name="asyncResult">The result.</param>
        private void DoAcceptTcpClientCallback(IAsyncResult asyncResult)
        {
            TcpClient tcpClient = null;
            Client client = null;
            try
            {
                // exit if listener is not available anymore
                if (_tcpListener != null)
                {
                    // fires end of asymc method for accepting tcp client
                    tcpClient = _tcpListener.EndAcceptTcpClient(asyncResult);

                    // reopend the async call
                    DoBeginAcceptTcpClient();

                    // build up the client
                    client = new Client(tcpClient)
                                 {
                                     DelayedTransmission = DelayedTransmission,
                                     BufferSize = BufferSize
                                 };
                    // add events for client to easy available events
                    client.DataHasArrived += ClientDataHasArrived;
                    // Handlers are attached before Start so the connected event from the client's
                    // worker thread is not missed.
                    client.RemoteEndpointHasConnected += ClientHasConnected;
                    client.RemoteEndpointHasDisconnected += ClientHasDisconnected;
                    client.RemoteEndpointUnreachable += Client_RemoteEndpointUnreachable;
                    // add the new client

                    _clients.AddOrUpdate(client.EntityIdentifier,
                                         client,
                                         (key, oldValue) =>
                                         {
                                             // Identifiers are expected to be unique; a duplicate
                                             // keeps the client already stored and does not start
                                             // the new one.
                                             return oldValue;
                                         });

                    // create event args
                    var e = new TcpClientConnectionEventArgs(tcpClient, client.EntityIdentifier);

                    // catch event only if an listener is available
                    if (ConnectionRequestReceived != null)
                    {
                        // A handler can set CloseConnection to reject the connection before any
                        // data is read.
                        ConnectionRequestReceived(this, e);
                    }

                    // decide whether close connection or start.
                    if (e.CloseConnection)
                    {
                        // The unreachable handler stays attached here, unlike in RemoveClient.
                        client.DataHasArrived -= ClientDataHasArrived;
                        client.RemoteEndpointHasConnected -= ClientHasConnected;
                        client.RemoteEndpointHasDisconnected -= ClientHasDisconnected;

                        client.Dispose();
                        tcpClient.Close();

                        // A rejected client still raises the disconnected event and is removed
                        // from the dictionary.
                        ClientHasDisconnected(this, new SocketEventArgs(this, client.EntityIdentifier));
                    }
                    else
                    {
                        // start the new client
                        client.Start();
                    }
                }
            }
            catch
            {
                // A failed accept posts the next one while the listener runs, and a client that a
                // throwing handler left half set up is removed.
                if (tcpClient == null && IsRunning)
                {
                    DoBeginAcceptTcpClient();
                }

                if (client != null)
                {
                    RemoveClient(client.EntityIdentifier);
                }
            }
        }

        /// <summary>
        /// Handles the RemoteEndpointUnreachable event of the Client.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SocketEventArgs" /> instance containing the event data.</param>
        private void Client_RemoteEndpointUnreachable(object sender, SocketEventArgs e)
        {
            try
            {
                if (RemoteEndpointUnreachable != null)
                {
                    RemoteEndpointUnreachable(sender, e);
                }
            }
            catch
            {
            }

            // Removes the client even if the outer handler throws, so the dictionary does not keep
            // dead clients.
            RemoveClient(e.Identifier);
        }

        /// <summary>
        /// Executed when a client has disconnected.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SocketEventArgs" /> instance containing the event data.</param>
        private void ClientHasDisconnected(object sender, SocketEventArgs e)
        {
            try
            {
                if (RemoteEndpointHasDisconnected != null)
                {
                    RemoteEndpointHasDisconnected(sender, e);
                }
            }
            catch
            {
            }

            // Removal runs after the user handler, so the handler can still look up this client by
            // its identifier.
            RemoveClient(e.Identifier);
        }

        /// <summary>
        /// Removes the client.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        private void RemoveClient(Guid identifier)
        {
            try
            {
                var client = GetClientByIdentifier(identifier);

                if (client == null)
                {
                    return;
                }

                client.DataHasArrived -= ClientDataHasArrived;
                client.RemoteEndpointHasConnected -= ClientHasConnected;
                client.RemoteEndpointHasDisconnected -= ClientHasDisconnected;
                
                Client tmpClient;
                // Disposing calls StopClient, which can re-enter ClientHasDisconnected only if
                // that handler is still attached; it is detached above.
                client.Dispose();
                _clients.TryRemove(client.EntityIdentifier, out tmpClient);
            }
            catch (Exception)
            {
                // do nothing here. The remove of clients are not mission critical.
            }
        }
        
        /// <summary>
        /// Gets the client by its identifier.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <returns></returns>
        private Client GetClientByIdentifier(Guid identifier)
        {
            Client client;
            return _clients.TryGetValue(identifier, out client) ? client : null;
        }

        /// <summary>
        /// returns true when client with the specified identifier exist
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <returns></returns>
        public bool IsClientAvailable(Guid identifier)
        {
            return GetClientByIdentifier(identifier) != null;
        }
        /// <summary>
        /// returns true when client with the specified identifier is connected to this listener
        /// </summary>
        /// <param name="identifier">Unique identifier of the TCP client</param>
        /// <returns>True when the TCP client is connected.</returns>
        public bool IsClientConnected(Guid identifier)
        {
            var client = GetClientByIdentifier(identifier);
            return client != null && client.IsRunning;
        }

        /// <summary>
        /// Gets a client dependent by its unique identifier (thread safe)
        /// </summary>
        /// <param name="identifier">The client's identifier.</param>
        /// <returns></returns>
        public Client GetClient(Guid identifier)
        {
            return GetClientByIdentifier(identifier);
        }

        /// <summary>
        /// Executed when client connection was established.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SocketEventArgs" /> instance containing the event data.</param>
        private void ClientHasConnected(object sender, SocketEventArgs e)
        {
            if (RemoteEndpointHasConnected != null)
            {
                RemoteEndpointHasConnected(sender, e);
            }
        }

        /// <summary>
        /// Executed when data from the perring client was received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SocketDataEventArgs" /> instance containing the event data.</param>
        private void ClientDataHasArrived(object sender, SocketDataEventArgs e)
        {
            if (DataHasArrived != null)
            {
                DataHasArrived(sender, e);
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            IsRunning = false;

            // Each client is removed in parallel; RemoveClient tolerates clients that are already
            // gone.
            Parallel.ForEach(_clients, (client) =>
                                       {
                                           RemoveClient(client.Value.EntityIdentifier);
                                       });
            
            if (_tcpListener != null)
            {
                _tcpListener.Stop();
            }
            _clients.Clear();
        }

        #endregion
    }
}
