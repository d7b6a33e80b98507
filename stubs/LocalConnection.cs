/*
 * Stand-in for the outside library Logi.LocalConnection (the local channel server and client that
 * carry the control bus between processes), which is not available here. It carries messages
 * between processes of this machine over a Unix domain socket named after the server name, in the
 * "Zalbevan" folder of the temp path, so a process with its own TMPDIR has its own bus. Each frame
 * holds a channel name and the message bytes, each with a 4-byte length before it. Every connection
 * gets an id from the server, which sends it as the first frame (with an empty channel name).
 */
namespace Logi.LocalConnection
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public enum LogiConnectionFlags
    {
        None = 0,
    }

    public class LogiConnectionClientConnectedEventArgs : EventArgs
    {
        public LogiConnectionClientConnectedEventArgs(String connectionId) => this.ConnectionId = connectionId;

        public String ConnectionId { get; }
    }

    public class LogiConnectionClientDisconnectedEventArgs : EventArgs
    {
        public LogiConnectionClientDisconnectedEventArgs(String connectionId) => this.ConnectionId = connectionId;

        public String ConnectionId { get; }
    }

    public class LogiConnectionChannelMessageReceivedEventArgs : EventArgs
    {
        public LogiConnectionChannelMessageReceivedEventArgs(String connectionId, String channelName, Byte[] message)
        {
            this.ConnectionId = connectionId;
            this.ChannelName = channelName;
            this.Message = message;
        }

        public String ConnectionId { get; }

        public String ChannelName { get; }

        public Byte[] Message { get; }
    }

    /// <summary>The client end: one connection to one server.</summary>
    public class LogiConnectionChannelClient
    {
        private LocalSocketConnection _connection;

        public String ServerName { get; private set; }

        public event EventHandler<LogiConnectionClientConnectedEventArgs> ClientConnected;

        public event EventHandler<LogiConnectionClientDisconnectedEventArgs> ClientDisconnected;

        public event EventHandler<LogiConnectionChannelMessageReceivedEventArgs> MessageReceived;

        /// <summary>Connects and waits up to the timeout (-1: no limit) for the server's greeting; ClientConnected is raised before this returns true.</summary>
        public Boolean Connect(String serverName, Int32 millisecondsTimeout)
        {
            if (this._connection != null || String.IsNullOrEmpty(serverName))
            {
                return false;
            }

            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                socket.ReceiveTimeout = millisecondsTimeout < 0 ? 0 : Math.Max(1, millisecondsTimeout);
                socket.Connect(new UnixDomainSocketEndPoint(LocalSocketConnection.GetSocketPath(serverName)));
                if (!LocalSocketConnection.TryReadFrame(socket, out var channelName, out var id) || channelName.Length != 0)
                {
                    throw new IOException("No greeting from the server");
                }

                socket.ReceiveTimeout = 0;
                this.ServerName = serverName;
                this._connection = new LocalSocketConnection(socket, Encoding.UTF8.GetString(id));
            }
            catch (Exception)
            {
                socket.Dispose();
                return false;
            }

            var connection = this._connection;
            this.ClientConnected?.Invoke(this, new LogiConnectionClientConnectedEventArgs(connection.Id));
            connection.StartReading(
                (channelName, message) => this.MessageReceived?.Invoke(this, new LogiConnectionChannelMessageReceivedEventArgs(connection.Id, channelName, message)),
                () =>
                {
                    Interlocked.CompareExchange(ref this._connection, null, connection);
                    this.ClientDisconnected?.Invoke(this, new LogiConnectionClientDisconnectedEventArgs(connection.Id));
                });
            return true;
        }

        public void ConnectAsync(String serverName) => ThreadPool.QueueUserWorkItem(_ => this.Connect(serverName, -1));

        /// <summary>Closes the connection; ClientDisconnected follows from the reading thread.</summary>
        public void Disconnect() => this._connection?.Close();

        public void DisconnectAsync() => ThreadPool.QueueUserWorkItem(_ => this.Disconnect());

        public Boolean SendMessage(String channelName, LogiConnectionFlags flags, Byte[] message) => this._connection?.Send(channelName, message) ?? false;
    }

    /// <summary>The server end: accepts any number of clients and talks to one or all of them.</summary>
    public class LogiConnectionChannelServer
    {
        private readonly ConcurrentDictionary<String, LocalSocketConnection> _connections = new ConcurrentDictionary<String, LocalSocketConnection>();

        private Socket _listener;

        private String _socketPath;

        private Int64 _lastConnectionNumber;

        public String ServerName { get; private set; }

        public event EventHandler<LogiConnectionClientConnectedEventArgs> ClientConnected;

        public event EventHandler<LogiConnectionClientDisconnectedEventArgs> ClientDisconnected;

        public event EventHandler<LogiConnectionChannelMessageReceivedEventArgs> MessageReceived;

        /// <summary>False when this server already runs or another live server holds the name; a socket file left by a dead server is replaced.</summary>
        public Boolean Start(String serverName)
        {
            if (this._listener != null || String.IsNullOrEmpty(serverName))
            {
                return false;
            }

            var socketPath = LocalSocketConnection.GetSocketPath(serverName);
            Directory.CreateDirectory(Path.GetDirectoryName(socketPath));
            if (File.Exists(socketPath))
            {
                using (var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
                {
                    try
                    {
                        probe.Connect(new UnixDomainSocketEndPoint(socketPath));
                        return false;
                    }
                    catch (SocketException)
                    {
                        File.Delete(socketPath);
                    }
                }
            }

            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                listener.Bind(new UnixDomainSocketEndPoint(socketPath));
                listener.Listen(16);
            }
            catch (SocketException)
            {
                listener.Dispose();
                return false;
            }

            this._listener = listener;
            this._socketPath = socketPath;
            this.ServerName = serverName;
            new Thread(() => this.AcceptLoop(listener)) { IsBackground = true, Name = "LocalConnection accept " + serverName }.Start();
            return true;
        }

        public Boolean Stop()
        {
            var listener = Interlocked.Exchange(ref this._listener, null);
            if (listener == null)
            {
                return false;
            }

            listener.Dispose();
            File.Delete(this._socketPath);
            foreach (var connection in this._connections.Values.ToArray())
            {
                connection.Close();
            }

            return true;
        }

        /// <summary>Sends to the client with this id or, with a null or empty id, to every client; false when a client is gone or a send fails.</summary>
        public Boolean SendMessage(String clientId, String channelName, LogiConnectionFlags flags, Byte[] message)
        {
            if (String.IsNullOrEmpty(clientId))
            {
                var sent = true;
                foreach (var connection in this._connections.Values.ToArray())
                {
                    sent &= connection.Send(channelName, message);
                }

                return sent;
            }

            return this._connections.TryGetValue(clientId, out var client) && client.Send(channelName, message);
        }

        private void AcceptLoop(Socket listener)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }

                var connection = new LocalSocketConnection(socket, $"{this.ServerName}-{Interlocked.Increment(ref this._lastConnectionNumber)}");
                this._connections[connection.Id] = connection;
                this.ClientConnected?.Invoke(this, new LogiConnectionClientConnectedEventArgs(connection.Id));
                if (!connection.Send(String.Empty, Encoding.UTF8.GetBytes(connection.Id)))
                {
                    connection.Close();
                }

                connection.StartReading(
                    (channelName, message) => this.MessageReceived?.Invoke(this, new LogiConnectionChannelMessageReceivedEventArgs(connection.Id, channelName, message)),
                    () =>
                    {
                        this._connections.TryRemove(connection.Id, out _);
                        this.ClientDisconnected?.Invoke(this, new LogiConnectionClientDisconnectedEventArgs(connection.Id));
                    });
            }
        }
    }

    /// <summary>One connected socket: framed, thread-safe sends and a reading thread that reports each frame and, once, the end.</summary>
    internal sealed class LocalSocketConnection
    {
        private readonly Object _sendLock = new Object();

        private readonly Socket _socket;

        private Int32 _closed;

        public LocalSocketConnection(Socket socket, String id)
        {
            this._socket = socket;
            this.Id = id;
        }

        public String Id { get; }

        public static String GetSocketPath(String serverName) => Path.Combine(Path.GetTempPath(), "Zalbevan", serverName + ".sock");

        public void StartReading(Action<String, Byte[]> onMessage, Action onClosed)
        {
            new Thread(() =>
            {
                while (TryReadFrame(this._socket, out var channelName, out var message))
                {
                    try
                    {
                        onMessage(channelName, message);
                    }
                    catch (Exception)
                    {
                        // A failing receiver must not end the connection.
                    }
                }

                this.Close();
                onClosed();
            }) { IsBackground = true, Name = "LocalConnection " + this.Id }.Start();
        }

        public Boolean Send(String channelName, Byte[] message)
        {
            var name = Encoding.UTF8.GetBytes(channelName ?? String.Empty);
            message ??= Array.Empty<Byte>();
            var frame = new Byte[8 + name.Length + message.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0), name.Length);
            name.CopyTo(frame, 4);
            BitConverter.TryWriteBytes(frame.AsSpan(4 + name.Length), message.Length);
            message.CopyTo(frame, 8 + name.Length);
            lock (this._sendLock)
            {
                try
                {
                    this._socket.Send(frame);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref this._closed, 1) == 0)
            {
                try
                {
                    this._socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                    // Already closed by the other end.
                }

                this._socket.Close();
            }
        }

        public static Boolean TryReadFrame(Socket socket, out String channelName, out Byte[] message)
        {
            channelName = null;
            message = null;
            var name = ReadBlock(socket);
            if (name == null)
            {
                return false;
            }

            message = ReadBlock(socket);
            channelName = Encoding.UTF8.GetString(name);
            return message != null;
        }

        private static Byte[] ReadBlock(Socket socket)
        {
            var length = new Byte[4];
            if (!ReadExactly(socket, length))
            {
                return null;
            }

            var size = BitConverter.ToInt32(length, 0);
            if (size < 0)
            {
                return null;
            }

            var block = new Byte[size];
            return ReadExactly(socket, block) ? block : null;
        }

        private static Boolean ReadExactly(Socket socket, Byte[] buffer)
        {
            try
            {
                for (var offset = 0; offset < buffer.Length;)
                {
                    var read = socket.Receive(buffer, offset, buffer.Length - offset, SocketFlags.None);
                    if (read == 0)
                    {
                        return false;
                    }

                    offset += read;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
