/*
 * These tests run Server and Client against each other over loopback, each on its own port so they
 * never meet the T23 tests' server on 3000. The assembly attribute turns off parallel tests for
 * the whole assembly, so fixed ports, COM links, PATH and the working folder are never used by two
 * tests at once. Message builds a TMMessage naming a port, and Take waits up to 5 s for the next
 * message that arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pelvotra.MessageProtocol;
using Pelvotra.TCPChannel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelvotra.Tests
{
    public class TCPChannelTests
    {
        static string Message(string port, string content)
        {
            return TMMessage.CreateMessage("host", "uid", port, DestinationLevel.Application, HostAction.ResponseReceived, content);
        }

        static string Take(BlockingCollection<string> received)
        {
            string message;
            // Fails the test if nothing arrives within 5 s, rather than blocking.
            Assert.True(received.TryTake(out message, 5000), "no message arrived");
            return message;
        }

        [Fact]
        public void ServerAndClientsExchangeMessagesByPort()
        {
            var server = new Server("127.0.0.1", 3101);
            var atServer = new BlockingCollection<string>();
            server.MessageReceivedHandler += atServer.Add;
            server.Start();
            try
            {
                var one = new Client();
                var two = new Client();
                var atOne = new BlockingCollection<string>();
                var atTwo = new BlockingCollection<string>();
                one.MessageReceivedHandler += atOne.Add;
                two.MessageReceivedHandler += atTwo.Add;
                one.Connect("127.0.0.1", 3101);
                two.Connect("127.0.0.1", 3101);

                one.Send(Message("COM1", "from one"));
                // Messages from each client reach the server unchanged and in sending order.
                Assert.Equal(Message("COM1", "from one"), Take(atServer));
                two.Send(Message("COM2", "from two"));
                Assert.Equal(Message("COM2", "from two"), Take(atServer));

                // Each client has already sent a message naming its port. Sending to "COM2" then
                // reaches only the second client.
                server.Send("COM2", Message("COM2", "to two"));
                Assert.Equal(Message("COM2", "to two"), Take(atTwo));
                // The overload without a port delivers to every connected client.
                server.Send(Message("all", "to all"));
                Assert.Equal(Message("all", "to all"), Take(atOne));
                Assert.Equal(Message("all", "to all"), Take(atTwo));
                // Nothing else is left for the first client, so the COM2-only message never
                // reached it.
                Assert.Equal(0, atOne.Count);
                one.Disconnect();
                two.Disconnect();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AMessageWrittenInTwoPiecesArrivesWhole()
        {
            var server = new Server("127.0.0.1", 3102);
            var atServer = new BlockingCollection<string>();
            server.MessageReceivedHandler += atServer.Add;
            server.Start();
            try
            {
                using (var raw = new TcpClient("127.0.0.1", 3102))
                {
                    byte[] data = Encoding.UTF8.GetBytes(Message("COM3", "split ä message") + Message("COM3", "next"));
                    // The cut falls one byte past the first 0xC3, which splits the two-byte UTF-8
                    // 'ä' (C3 A4) between the two writes.
                    int cut = Array.IndexOf(data, (byte)0xC3) + 1;
                    raw.GetStream().Write(data, 0, cut);
                    Thread.Sleep(300);
                    // After 300 ms nothing has been raised, so a partial message is held back
                    // rather than delivered.
                    Assert.Equal(0, atServer.Count);
                    raw.GetStream().Write(data, cut, data.Length - cut);

                    // Once the rest arrives, the split message is delivered whole, 'ä' intact,
                    // with the next message after it in order.
                    Assert.Equal(Message("COM3", "split ä message"), Take(atServer));
                    Assert.Equal(Message("COM3", "next"), Take(atServer));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ConnectionEndsWithDisconnectOrWhenTheServerStops()
        {
            var server = new Server("127.0.0.1", 3103);
            server.Start();
            var client = new Client();
            client.Connect("127.0.0.1", 3103);
            Assert.True(client.IsConnected);
            client.Disconnect();
            // IsConnected is false as soon as Disconnect returns.
            Assert.False(client.IsConnected);

            var other = new Client();
            other.Connect("127.0.0.1", 3103);
            other.Send(Message("COM4", "hello"));
            // Gives the server time to take the connection and the message before it stops.
            Thread.Sleep(200);
            server.Stop();
            // The client must notice within 5 s that the server has stopped.
            Assert.True(SpinWait.SpinUntil(() => !other.IsConnected, 5000));
        }
    }
}
