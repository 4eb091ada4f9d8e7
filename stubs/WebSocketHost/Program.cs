// Stand-in for IIS's WebSocket module, which Mono's System.Web lacks: listens on 127.0.0.1, accepts the
// upgrade and runs a new Web.WebSocket.MicrosoftWebSockets on each connection. nginx forwards to it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Web.WebSocket;

namespace WebSocketHost
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// Answers the upgrade handshake once the handler is made, then runs the chat on the connection until it closes.
        /// </summary>
        private static async Task Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StringBuilder request = new StringBuilder();
                while (!request.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0) return;
                    request.Append((char)b);
                }
                string key = "";
                foreach (string line in request.ToString().Split('\n'))
                {
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                        key = line.Substring(18).Trim();
                }
                MicrosoftWebSockets handler = new MicrosoftWebSockets();
                string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                    Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                    "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                stream.Write(response, 0, response.Length);
                System.Net.WebSockets.WebSocket socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                await handler.ProcessWebSocketRequestAsync(socket);
            }
        }
    }
}
