<%@ WebHandler Class="Web.WebSocket.WebSocketsServer2" %>
