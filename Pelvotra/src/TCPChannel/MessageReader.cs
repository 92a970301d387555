/*
 * Reads one TCP stream on a background thread and decodes UTF-8 incrementally. It keeps the text
 * after the last complete </root> for the next read. ResolveMultipleRoot splits the buffered text
 * into messages, and when it finds none the reader waits for more bytes. When the stream ends or
 * fails, the closed callback runs once on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pelvotra.MessageProtocol;

namespace Pelvotra.TCPChannel
{
    /// <summary>
    /// Reads a TCP stream on its own thread and hands on whole &lt;root&gt;...&lt;/root&gt; messages
    /// only: a message split across reads is kept until it is complete.
    /// </summary>
    internal class MessageReader
    {
        private const string END_ROOT = "</root>";

        private readonly NetworkStream _stream;
        private readonly Action<string> _messageReceived;
        private readonly Action _closed;
        /// <summary>
        /// A stateful Decoder holds the bytes of a multi-byte character that is split across two
        /// reads.
        /// </summary>
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        private string _pending = "";

        public MessageReader(NetworkStream stream, Action<string> messageReceived, Action closed)
        {
            _stream = stream;
            _messageReceived = messageReceived;
            _closed = closed;
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            byte[] buffer = new byte[8192];
            // Sized for the worst case, so GetChars always has room for a full buffer.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            try
            {
                int read;
                while ((read = _stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    int count = _decoder.GetChars(buffer, 0, read, chars, 0);
                    _pending += new string(chars, 0, count);
                    // A null result means no complete message has arrived yet, so all the text is
                    // kept.
                    List<string> messages = TMMessage.ResolveMultipleRoot(_pending);
                    if (messages == null)
                    {
                        continue;
                    }
                    // For example, "<root>a</root><ro" hands on one message and keeps "<ro".
                    _pending = _pending.Substring(_pending.LastIndexOf(END_ROOT) + END_ROOT.Length);
                    foreach (string message in messages)
                    {
                        _messageReceived(message);
                    }
                }
            }
            catch (Exception ex)
            {
                // IO and disposal errors are expected when either side closes, so they are not
                // logged.
                if (!(ex is System.IO.IOException || ex is ObjectDisposedException))
                {
                    Auxiliary.Helper.LogErrorEvent(ex);
                }
            }
            // Runs after a normal end of stream and after an error alike.
            _closed();
        }
    }
}
