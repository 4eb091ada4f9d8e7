/*
 * Upgrades WebSocket requests and gives each connection a new MicrosoftWebSockets instance with
 * its own session state; any other request gets no response body.
 */
using System.Web;
using Microsoft.Web.WebSockets;


namespace Web.WebSocket
{
    public class WebSocketsServer2 : IHttpHandler
    { 
        public void ProcessRequest(HttpContext context)
        {
            if (context.IsWebSocketRequest)
            {
                context.AcceptWebSocketRequest(new MicrosoftWebSockets());
            }
        }

        public bool IsReusable
        {
            get
            {
                // The instance is not pooled, so ASP.NET creates a new handler for each request.
                return false;
            }
        }
    }
}
