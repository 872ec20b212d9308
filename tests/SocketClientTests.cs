/*
 * Drives a real SocketClient against a TcpListener on loopback, using a port the system picks.
 * Each client event handler adds a formatted string to a blocking queue, and tests take them in
 * order with Next, so the order and text of the events are asserted exactly. Open makes a blocking
 * connect, waits for the connect event and accepts the server-side socket. That socket then reads
 * what the client sent, or sends to the client and closes from the peer side. Dispose disconnects,
 * disposes the accepted socket and stops the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HPSocketCS;
using Xunit;

namespace DrariMex.Tests
{
    public class SocketClientTests : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly SocketClient _client = new SocketClient();
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        private readonly ushort _port;
        private Socket _server;

        public SocketClientTests()
        {
            _listener.Start();
            // The listener was created with port 0. The port the system chose is read back only
            // after Start, when the socket is bound.
            _port = (ushort)((IPEndPoint)_listener.LocalEndpoint).Port;
            _client.client_OnConnect += (s, e) => _events.Add($"connect {e.IP}:{e.PORT} {e.STATUS}");
            _client.client_OnSend += (s, e) => _events.Add("send " + Encoding.Default.GetString(e.SENDbytes));
            _client.client_OnReceive += (s, e) => _events.Add($"receive {e.IP}:{e.PORT} " + Encoding.Default.GetString(e.RESVbytes));
            _client.client_OnClose += (s, e) => _events.Add($"close {e.ErrCode} {e.STATUS}");
        }

        public void Dispose()
        {
            _client.SocketClient_DisConnect();
            _server?.Dispose();
            _listener.Stop();
        }

        private string Next()
        {
            // Waits up to 5000 ms. If the queue is still empty, the test fails instead of blocking
            // forever.
            Assert.True(_events.TryTake(out string item, 5000), "no event within 5 s");
            return item;
        }

        private string Read()
        {
            byte[] bytes = new byte[1024];
            // Returns what a single Receive call yields, up to 1024 bytes. The 5 s ReceiveTimeout
            // set in Open makes it throw rather than hang when nothing arrives.
            return Encoding.Default.GetString(bytes, 0, _server.Receive(bytes));
        }

        private void Open()
        {
            Assert.True(_client.SocketClient_Connect("127.0.0.1", _port, false));
            Assert.Equal($"connect 127.0.0.1:{_port} Started", Next());
            // The accept comes after the connect event. The listener's backlog already holds the
            // connection, so AcceptSocket returns without waiting.
            _server = _listener.AcceptSocket();
            _server.ReceiveTimeout = 5000;
        }

        [Fact]
        public void ConnectsAsynchronouslyByDefaultOrBlocking()
        {
            // This call leaves out the blocking flag. The test waits for the connect event through
            // Next before reading Status.
            Assert.True(_client.SocketClient_Connect("127.0.0.1", _port));
            Assert.Equal($"connect 127.0.0.1:{_port} Started", Next());
            Assert.Equal(ServiceState.Started, _client.Status);
            Assert.True(_client.SocketClient_DisConnect());
            // Drains the close event so the queue is empty before Open reconnects the same client.
            Next();
            Open();
        }

        [Fact]
        public void SendsText()
        {
            Open();
            Assert.True(_client.Send("héllo"));
            // Read decodes with Encoding.Default, so the match holds only if Send encodes the text
            // the same way.
            Assert.Equal("héllo", Read());
        }

        [Fact]
        public void SendsBytesAndSlices()
        {
            Open();
            byte[] bytes = Encoding.ASCII.GetBytes("hello");
            Assert.True(_client.Send(bytes));
            Assert.Equal("send hello", Next());
            Assert.Equal("hello", Read());
            // Offset 1 and length 3 of "hello" select "ell", and both the send event and the peer
            // must see exactly those bytes.
            Assert.True(_client.SocketClient_Send(bytes, 1, 3));
            Assert.Equal("send ell", Next());
            Assert.Equal("ell", Read());
        }

        [Fact]
        public void ReceivesUntilThePeerCloses()
        {
            Open();
            _server.Send(Encoding.ASCII.GetBytes("hi"));
            Assert.Equal($"receive 127.0.0.1:{_port} hi", Next());
            // A normal close by the peer must report code 0. A refused connect in ReportsFailures
            // gives a non-zero code instead.
            _server.Close();
            Assert.Equal("close 0 Stopped", Next());
            Assert.Equal(ServiceState.Stopped, _client.Status);
        }

        [Fact]
        public void DisConnects()
        {
            Open();
            Assert.True(_client.SocketClient_DisConnect());
            Assert.Equal("close 0 Stopped", Next());
            Assert.Equal(ServiceState.Stopped, _client.Status);
        }

        [Fact]
        public void ReportsFailures()
        {
            // Before any connect, a send of text, a send of null and a disconnect must each return
            // false without throwing and without adding an event. An extra event would make the
            // final Next read the wrong entry.
            Assert.False(_client.Send("x"));
            Assert.False(_client.Send((byte[])null));
            Assert.False(_client.SocketClient_DisConnect());
            // Offset 3 with length 1 reaches past a 2-byte array, so ArgumentException or one of
            // its subclasses must be thrown.
            Assert.ThrowsAny<ArgumentException>(() => _client.SocketClient_Send(new byte[2], 3, 1));
            // With the listener stopped, nothing accepts on the port. The blocking connect then
            // fails, and the close event carries a non-zero error code.
            _listener.Stop();
            Assert.False(_client.SocketClient_Connect("127.0.0.1", _port, false));
            Assert.Matches("^close [1-9][0-9]* Stopped$", Next());
        }
    }
}
