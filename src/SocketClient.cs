/*
 * Adapts an HPSocketCS TcpClient to host-facing events. The constructor subscribes four private
 * callbacks. Each callback copies the TcpClient's state into the Status property and into one
 * shared SocketClientEventArgs, then raises the matching public event with this wrapper as sender
 * and returns HandleResult.Ignore. Connect, disconnect and send calls go straight through to the
 * TcpClient, and the Send overloads turn exceptions into a false result.
 */
using System;
using System.Text;

using HPSocketCS;

namespace DrariMex
{
    /// <summary>
    /// Wraps an HPSocketCS TcpClient and raises connect, send, receive and close callbacks to the
    /// host as client_OnConnect, client_OnSend, client_OnReceive and client_OnClose with a
    /// SocketClientEventArgs.
    /// </summary>
    public class SocketClient
    {
        /// <summary>
        /// Refreshed from the TcpClient's State at the start of every callback, so it reflects the
        /// last event rather than the live connection.
        /// </summary>
        public ServiceState Status { get; set; }
        public string Ip { get; set; }
        public ushort Port { get; set; }

        private TcpClient _scoketClient;
        /// <summary>
        /// Created once and never replaced. Callbacks overwrite only the fields they know about, so
        /// RESVbytes from the last receive is still set when OnSend or OnClose fires.
        /// </summary>
        private SocketClientEventArgs _socketClientEventArgs;
        /// <summary>
        /// GetRemoteHost writes to this in the connect and receive callbacks, so together with port
        /// it holds the last reported remote endpoint.
        /// </summary>
        private string ip = "127.0.0.1";
        private ushort port;

        public SocketClient()
        {
            _scoketClient = new TcpClient();
            _socketClientEventArgs = new SocketClientEventArgs();
            _scoketClient.OnConnect += new TcpClientEvent.OnConnectEventHandler(_scoketClient_OnConnect);
            _scoketClient.OnSend += new TcpClientEvent.OnSendEventHandler(_scoketClient_OnSend);
            _scoketClient.OnReceive += new TcpClientEvent.OnReceiveEventHandler(_scoketClient_OnReceive);
            _scoketClient.OnClose += new TcpClientEvent.OnCloseEventHandler(_scoketClient_OnClose);
        }

        /// <summary>
        /// Ip and Port are recorded before the connect attempt, so they keep the requested values
        /// even when Connect returns false.
        /// </summary>
        public bool SocketClient_Connect(string ip, ushort port, bool isAsync = true)
        {
            Ip = ip;
            Port = port;
            return _scoketClient.Connect(ip, port, isAsync);
        }

        public bool SocketClient_DisConnect()
        {
            return _scoketClient.Stop();
        }

        public bool Send(string message)
        {
            try
            {
                // Encoding.Default depends on the runtime and the system code page, so the
                // receiver must decode with the same encoding. A null message makes GetBytes
                // throw, which the catch turns into false.
                byte[] bytes = Encoding.Default.GetBytes(message);
                return Send(bytes);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Send(byte[] bytes)
        {
            try
            {
                // A null array throws on bytes.Length and the catch returns false. Otherwise the
                // whole array is sent starting at offset 0.
                bool result = _scoketClient.Send(bytes, 0, bytes.Length);
                string ip = "127.0.0.1";
                ushort port = 0;
                _scoketClient.GetRemoteHost(ref ip, ref port);
                return result;
            }
            catch
            {

                return false;
            }

        }

        /// <summary>
        /// Unlike the Send overloads, this has no try/catch, so any exception from the TcpClient
        /// reaches the caller.
        /// </summary>
        public bool SocketClient_Send(byte[] bytes, int offset, int length)
        {
            return _scoketClient.Send(bytes, offset, length);
        }

        #region HPsokcet_Event
        private HandleResult _scoketClient_OnClose(TcpClient sender, SocketOperation enOperation, int errorCode)
        {
            Status = sender.State;
            _socketClientEventArgs.CLIENT = sender;
            // IP and PORT are not touched here, so a close handler sees the endpoint from the last
            // connect or receive.
            _socketClientEventArgs.ErrCode = errorCode.ToString();
            _socketClientEventArgs.STATUS = sender.State.ToString();
            OnClose(_socketClientEventArgs);
            return HandleResult.Ignore;
        }

        private HandleResult _scoketClient_OnReceive(TcpClient sender, byte[] bytes)
        {
            Status = sender.State;
            // The same args object is reused for every callback, so a handler
            // that needs these values after it returns must copy them.
            _socketClientEventArgs.CLIENT = sender;
            // Fills the ip and port fields by reference before they are copied into the args.
            sender.GetRemoteHost(ref ip, ref port);
            _socketClientEventArgs.IP = ip;
            _socketClientEventArgs.PORT = port;
            _socketClientEventArgs.RESVbytes = bytes;
            _socketClientEventArgs.STATUS = sender.State.ToString();
            OnReceive(_socketClientEventArgs);
            return HandleResult.Ignore;
        }

        private HandleResult _scoketClient_OnSend(TcpClient sender, byte[] bytes)
        {
            Status = sender.State;
            _socketClientEventArgs.CLIENT = sender;
            _socketClientEventArgs.SENDbytes = bytes;
            _socketClientEventArgs.STATUS = sender.State.ToString();
            OnSend(_socketClientEventArgs);
            return HandleResult.Ignore;
        }

        private HandleResult _scoketClient_OnConnect(TcpClient sender)
        {
            Status = sender.State;
            _socketClientEventArgs.CLIENT = sender;
            sender.GetRemoteHost(ref ip, ref port);
            _socketClientEventArgs.IP = ip;
            _socketClientEventArgs.PORT = port;
            _socketClientEventArgs.STATUS = sender.State.ToString();
            OnConnect(_socketClientEventArgs);
            return HandleResult.Ignore;
        }
        #endregion

        #region OnHandler
        public delegate void OnCloseHanlder(object sender, SocketClientEventArgs e);

        public delegate void OnConnectHandler(object sender, SocketClientEventArgs e);

        public delegate void OnReceiveHanlder(object sender, SocketClientEventArgs e);

        public delegate void OnSendHanlder(object sender, SocketClientEventArgs e);

        #endregion
        #region EventHandler
        public event OnConnectHandler client_OnConnect;

        public event OnSendHanlder client_OnSend;

        public event OnReceiveHanlder client_OnReceive;

        public event OnCloseHanlder client_OnClose;

        #endregion

        #region Raise
        /// <summary>
        /// The public event gets this wrapper as sender, and the underlying TcpClient is available
        /// as e.CLIENT.
        /// </summary>
        private void OnConnect(SocketClientEventArgs e)
        {
            if (client_OnConnect != null)
                client_OnConnect(this, e);
        }
        private void OnSend(SocketClientEventArgs e)
        {

            if (client_OnSend != null)
                client_OnSend(this, e);
        }
        private void OnReceive(SocketClientEventArgs e)
        {
            if (client_OnReceive != null)
                client_OnReceive(this, e);
        }
        private void OnClose(SocketClientEventArgs e)
        {
            if (client_OnClose != null)
                client_OnClose(this, e);
        }
        #endregion

    }

    /// <summary>
    /// All properties are settable, and none is cleared between events, so a property may hold a
    /// value left over from an earlier event of a different kind.
    /// </summary>
    public class SocketClientEventArgs
    {
        public TcpClient CLIENT { get; set; }
        public string IP { get; set; }
        public ushort PORT { get; set; }
        public byte[] SENDbytes { get; set; }
        public byte[] RESVbytes { get; set; }
        public string ErrCode { get; set; }
        public string STATUS { get; set; }
    }
}
