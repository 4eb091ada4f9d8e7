// Stand-in for the package Microsoft.WebSockets (namespace Microsoft.Web.WebSockets), which NuGet does not
// serve here: only the members that Program calls, over a System.Net.WebSockets.WebSocket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Web.WebSockets
{
    /// <summary>
    /// One connection: calls OnOpen, OnMessage for each text message and OnClose.
    /// </summary>
    public class WebSocketHandler
    {
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private System.Net.WebSockets.WebSocket socket;

        public virtual void OnOpen() { }

        public virtual void OnMessage(string message) { }

        public virtual void OnClose() { }

        /// <summary>
        /// Sends one text message; sends to one socket never overlap.
        /// </summary>
        public void Send(string message)
        {
            sending.Wait();
            try
            {
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch (Exception)
            {
                // the socket is closing: OnClose takes it out
            }
            finally
            {
                sending.Release();
            }
        }

        /// <summary>
        /// Runs the connection until the client closes it.
        /// </summary>
        public async Task ProcessWebSocketRequestAsync(System.Net.WebSockets.WebSocket webSocket)
        {
            socket = webSocket;
            OnOpen();
            byte[] buffer = new byte[4096];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
                // the connection is lost
            }
            OnClose();
            if (socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// The open connections.
    /// </summary>
    public class WebSocketCollection
    {
        private readonly List<WebSocketHandler> handlers = new List<WebSocketHandler>();

        public void Add(WebSocketHandler handler)
        {
            lock (handlers) handlers.Add(handler);
        }

        public bool Remove(WebSocketHandler handler)
        {
            lock (handlers) return handlers.Remove(handler);
        }

        /// <summary>
        /// Sends the message to every open connection.
        /// </summary>
        public void Broadcast(string message)
        {
            WebSocketHandler[] all;
            lock (handlers) all = handlers.ToArray();
            foreach (WebSocketHandler handler in all)
            {
                handler.Send(message);
            }
        }
    }

    public static class HttpContextExtensions
    {
        /// <summary>
        /// Accepts the WebSocket request and runs the handler on it.
        /// </summary>
        public static void AcceptWebSocketRequest(this HttpContext context, WebSocketHandler handler)
        {
            context.AcceptWebSocketRequest(c => handler.ProcessWebSocketRequestAsync(c.WebSocket));
        }
    }
}
