/*
 * Wires console printers to a SocketClient's connect, send, receive and close events, then makes a
 * blocking connection to the host and port given as the first two arguments. Each line read from
 * standard input is sent until input ends, and then the client disconnects and its final status is
 * printed.
 */
using System;
using System.Text;

namespace DrariMex
{
    public class Program
    {
        public static int Main(string[] args)
        {
            SocketClient client = new SocketClient();
            client.client_OnConnect += (sender, e) => Console.WriteLine("connected to " + e.IP + ":" + e.PORT + " " + e.STATUS);
            client.client_OnSend += (sender, e) => Console.WriteLine("sent " + e.SENDbytes.Length + " bytes");
            client.client_OnReceive += (sender, e) => Console.WriteLine("received " + Encoding.Default.GetString(e.RESVbytes));
            client.client_OnClose += (sender, e) => Console.WriteLine("closed " + e.ErrCode + " " + e.STATUS);
            // A missing argument or a port that is not a valid ushort throws here instead of
            // returning 1.
            if (!client.SocketClient_Connect(args[0], ushort.Parse(args[1]), false))
            {
                Console.WriteLine("could not connect to " + args[0] + ":" + args[1]);
                return 1;
            }
            string line;
            // ReadLine gives null at the end of input, which ends the loop and leads to the
            // disconnect.
            while ((line = Console.ReadLine()) != null)
            {
                if (!client.Send(line))
                    Console.WriteLine("could not send " + line);
            }
            client.SocketClient_DisConnect();
            Console.WriteLine("status " + client.Status);
            return 0;
        }
    }
}
