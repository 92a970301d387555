using System;
using System.Net.Sockets;
using System.Text;

namespace Pelvotra.TCPChannel
{
    /// <summary>
    /// The client end of the TCP channel between the Manager and a device client.
    /// </summary>
    public class Client
    {
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private volatile bool _isConnected;

        /// <summary>
        /// Raised with each whole message received from the server.
        /// </summary>
        public event Action<string> MessageReceivedHandler;

        /// <summary>
        /// Gets whether the connection to the server is open.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
        }

        /// <summary>
        /// Connects to the server at the given address and port.
        /// </summary>
        public void Connect(string ip, int port)
        {
            _tcpClient = new TcpClient();
            _tcpClient.Connect(ip, port);
            _stream = _tcpClient.GetStream();
            _isConnected = true;
            new MessageReader(_stream, OnMessageReceived, () => _isConnected = false);
        }

        /// <summary>
        /// Sends a message to the server.
        /// </summary>
        public void Send(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            lock (this)
            {
                _stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Closes the connection to the server.
        /// </summary>
        public void Disconnect()
        {
            _isConnected = false;
            if (_tcpClient != null)
            {
                _tcpClient.Close();
            }
        }

        private void OnMessageReceived(string message)
        {
            if (MessageReceivedHandler != null)
            {
                MessageReceivedHandler(message);
            }
        }
    }
}
