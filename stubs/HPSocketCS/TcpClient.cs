// Stand-in for HPSocketCS, the C# client of the HP-Socket network library, which no package
// registry here serves: only the members DrariMex calls, doing real TCP over System.Net.Sockets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HPSocketCS
{
    /// <summary>
    /// Raises OnConnect after a blocking socket connect, then starts a background thread that reads
    /// up to 4096 bytes at a time and raises OnReceive with a copy of each chunk until the peer
    /// closes or an error occurs. Close swaps the socket out atomically, so each connection raises
    /// OnClose at most once, whether it ends through Stop, a failed connect or the receive loop.
    /// The HandleResult values returned by handlers are ignored here.
    /// </summary>
    public enum HandleResult { Ok, Ignore, Error }

    public enum SocketOperation { Connect, Send, Receive, Close }

    public enum ServiceState { Starting, Started, Stopping, Stopped }

    public class TcpClientEvent
    {
        public delegate HandleResult OnConnectEventHandler(TcpClient sender);
        public delegate HandleResult OnSendEventHandler(TcpClient sender, byte[] bytes);
        public delegate HandleResult OnReceiveEventHandler(TcpClient sender, byte[] bytes);
        public delegate HandleResult OnCloseEventHandler(TcpClient sender, SocketOperation enOperation, int errorCode);
    }

    public class TcpClient
    {
        public event TcpClientEvent.OnConnectEventHandler OnConnect;
        public event TcpClientEvent.OnSendEventHandler OnSend;
        public event TcpClientEvent.OnReceiveEventHandler OnReceive;
        public event TcpClientEvent.OnCloseEventHandler OnClose;

        public ServiceState State { get; private set; } = ServiceState.Stopped;

        private Socket socket;

        public bool Connect(string ip, ushort port, bool async)
        {
            IPAddress address = IPAddress.Parse(ip);
            if (State != ServiceState.Stopped)
                return false;
            State = ServiceState.Starting;
            if (!async)
                return Start(address, port);
            new Thread(() => Start(address, port)) { IsBackground = true }.Start();
            return true;
        }

        private bool Start(IPAddress address, ushort port)
        {
            Socket s = socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Connect(address, port);
            }
            catch (SocketException e)
            {
                Close(SocketOperation.Connect, (int)e.SocketErrorCode);
                return false;
            }
            State = ServiceState.Started;
            OnConnect?.Invoke(this);
            new Thread(() => Receive(s)) { IsBackground = true }.Start();
            return true;
        }

        private void Receive(Socket s)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int read;
                while ((read = s.Receive(buffer)) > 0)
                {
                    OnReceive?.Invoke(this, Copy(buffer, 0, read));
                }
                Close(SocketOperation.Close, 0);
            }
            catch (SocketException e)
            {
                Close(SocketOperation.Receive, (int)e.SocketErrorCode);
            }
            catch (ObjectDisposedException)
            {
                // Stop closed the socket and has raised OnClose already.
            }
        }

        public bool Send(byte[] bytes, int offset, int length)
        {
            byte[] sent = Copy(bytes, offset, length);
            Socket s = socket;
            if (State != ServiceState.Started || s == null)
                return false;
            try
            {
                s.Send(sent);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                return false;
            }
            OnSend?.Invoke(this, sent);
            return true;
        }

        public bool Stop()
        {
            return State == ServiceState.Started && Close(SocketOperation.Close, 0);
        }

        private bool Close(SocketOperation operation, int errorCode)
        {
            Socket s = Interlocked.Exchange(ref socket, null);
            if (s == null)
                return false;
            s.Close();
            State = ServiceState.Stopped;
            OnClose?.Invoke(this, operation, errorCode);
            return true;
        }

        private static byte[] Copy(byte[] source, int offset, int length)
        {
            byte[] bytes = new byte[length];
            Array.Copy(source, offset, bytes, 0, length);
            return bytes;
        }

        public bool GetRemoteHost(ref string ip, ref ushort port)
        {
            Socket s = socket;
            if (State != ServiceState.Started || s == null)
                return false;
            IPEndPoint remote = (IPEndPoint)s.RemoteEndPoint;
            ip = remote.Address.ToString();
            port = (ushort)remote.Port;
            return true;
        }
    }
}
