using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pelvotra.MessageProtocol;

namespace Pelvotra.TCPChannel
{
    /// <summary>
    /// The Manager's end of the TCP channel: accepts the device clients, raises each whole message
    /// they send, and sends to one client by the port its messages carry, or to all.
    /// </summary>
    public class Server
    {
        private readonly TcpListener _listener;
        private readonly List<NetworkStream> _clients = new List<NetworkStream>();
        private readonly Dictionary<string, NetworkStream> _clientsByPort = new Dictionary<string, NetworkStream>();

        /// <summary>
        /// Raised with each whole message received from any client.
        /// </summary>
        public event Action<string> MessageReceivedHandler;

        /// <summary>
        /// Creates a server for the given address and port; <see cref="Start"/> starts listening.
        /// </summary>
        public Server(string ip, int port)
        {
            _listener = new TcpListener(IPAddress.Parse(ip), port);
        }

        /// <summary>
        /// Starts listening and accepting clients.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and closes every client connection.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (NetworkStream client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
                _clientsByPort.Clear();
            }
        }

        /// <summary>
        /// Sends a message to the client whose messages carry the given port.
        /// </summary>
        public void Send(string port, string message)
        {
            NetworkStream client;
            lock (_clients)
            {
                _clientsByPort.TryGetValue(port, out client);
            }
            if (client != null)
            {
                Write(client, message);
            }
        }

        /// <summary>
        /// Sends a message to every client.
        /// </summary>
        public void Send(string message)
        {
            List<NetworkStream> clients;
            lock (_clients)
            {
                clients = _clients.ToList();
            }
            foreach (NetworkStream client in clients)
            {
                Write(client, message);
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    NetworkStream client = _listener.AcceptTcpClient().GetStream();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new MessageReader(client, message => OnMessageReceived(client, message), () => Remove(client));
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void OnMessageReceived(NetworkStream client, string message)
        {
            string port = new TMMessage(message).GetHeaderValue("port");
            if (port != null)
            {
                lock (_clients)
                {
                    _clientsByPort[port] = client;
                }
            }
            if (MessageReceivedHandler != null)
            {
                MessageReceivedHandler(message);
            }
        }

        private void Remove(NetworkStream client)
        {
            lock (_clients)
            {
                _clients.Remove(client);
                foreach (string port in _clientsByPort.Where(p => p.Value == client).Select(p => p.Key).ToList())
                {
                    _clientsByPort.Remove(port);
                }
            }
            client.Close();
        }

        private static void Write(NetworkStream client, string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            try
            {
                lock (client)
                {
                    client.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                // A client that has gone is dropped when its reader ends.
                Auxiliary.Helper.LogErrorEvent(ex);
            }
        }
    }
}
