/*
 * Drives the chat room end to end through real WebSocket clients connected to the running site,
 * sending JSON messages keyed by type and checking the JSON replies. Each test opens its own
 * sockets and logs in with fresh GUID chat ids. Receive skips unrelated traffic until the expected
 * reply arrives. Because replies reach every connection, a login or message is often checked on a
 * socket other than the one that sent it.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The chat room through the started site's socket; every reply is broadcast to all clients.
    /// </summary>
    public class ChatTests
    {
        private static async Task<ClientWebSocket> Connect()
        {
            ClientWebSocket socket = new ClientWebSocket();
            // The address comes from PageTests.Site, so both test classes use the same host and
            // PORT.
            await socket.ConnectAsync(new Uri("ws://" + PageTests.Site + "/WebSocket/WebSocketsServer2.ashx"), CancellationToken.None);
            return socket;
        }

        private static Task Send(ClientWebSocket socket, object message)
        {
            // System.Text.Json keeps the anonymous members' names and case as the JSON keys, for
            // example {"type":"refresh"}, and the whole message goes in one final text frame.
            return socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private static Task Login(ClientWebSocket socket, string chatid, string rules = "")
        {
            // The nick is "nick" plus the chat id, which lets Receive find this login's reply by
            // client_name; Rules defaults to an empty string.
            return Send(socket, new { type = "login", chatid, client_name = "nick" + chatid, Rules = rules });
        }

        /// <summary>
        /// Reads past other broadcasts to the first reply whose key holds the value (any value when null).
        /// </summary>
        private static async Task<JsonElement> Receive(ClientWebSocket socket, string key, string value, int seconds = 5)
        {
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            // One reply must fit in 64 KiB, because fragments are appended at offset count into
            // this single buffer.
            byte[] buffer = new byte[65536];
            while (true)
            {
                int count = 0;
                ValueWebSocketReceiveResult result;
                // Reads fragments until EndOfMessage, so count ends as the reply's full length;
                // when the timeout token fires, the receive throws, which fails the test instead
                // of letting it hang.
                do count += (result = await socket.ReceiveAsync(buffer.AsMemory(count), timeout.Token)).Count;
                while (!result.EndOfMessage);
                // An empty message leaves reply as default instead of parsing zero bytes, which
                // JsonDocument rejects.
                JsonElement reply = count == 0 ? default : JsonDocument.Parse(buffer.AsMemory(0, count)).RootElement;
                // The value is compared through ToString, so a JSON string matches its text; with
                // key "type" and a null value, the first reply that has any type is accepted.
                if (count > 0 && reply.TryGetProperty(key, out JsonElement found) && (value == null || found.ToString() == value)) return reply;
            }
        }

        private static string[] ClientList(JsonElement reply)
        {
            // Returns the chatid of each user in the reply's client_list array, in the order
            // given.
            return reply.GetProperty("client_list").EnumerateArray().Select(u => u.GetProperty("chatid").GetString()).ToArray();
        }

        [Fact]
        public async Task LoginAndSayReachEveryClient()
        {
            // Fresh GUID chat ids keep these logins apart from those of other tests that share the
            // same site.
            string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
            using ClientWebSocket first = await Connect(), second = await Connect();
            await Login(first, a);
            // The login is awaited on second, not on the sender, which shows that it reached
            // another connection.
            JsonElement login = await Receive(second, "client_name", "nick" + a);
            Assert.Equal("OK", login.GetProperty("stat").GetString());
            Assert.Equal(a, login.GetProperty("Ulogin").GetProperty("chatid").GetString());
            string id = login.GetProperty("client_id").GetString();
            await Login(second, b);
            login = await Receive(first, "client_name", "nick" + b);
            // Each connection gets its own client_id, so the two logins must differ.
            Assert.NotEqual(id, login.GetProperty("client_id").GetString());
            // Subset is used instead of Equal because clients from other tests may also be listed;
            // a and b must both appear.
            Assert.Subset(ClientList(login).ToHashSet(), new[] { a, b }.ToHashSet());

            await Send(first, new { type = "Msgsay", ToUser = b, Msg = "hello" });
            // The text comes back nested as UMsg.Txt, with first's client_id as from_client_id.
            JsonElement say = await Receive(second, "from_client_name", "nick" + a);
            Assert.Equal(id, say.GetProperty("from_client_id").GetString());
            Assert.Equal("hello", say.GetProperty("UMsg").GetProperty("Txt").GetString());
        }

        [Fact]
        public async Task CheckAuthRequiresAnActionOfTheLoginRules()
        {
            using ClientWebSocket socket = await Connect();
            await Login(socket, Guid.NewGuid().ToString(), "kick,mute");
            await Send(socket, new { type = "CheckAuth", Action = "mute", Method = "1" });
            // Require is "true" because mute is among the login Rules; Method only tags the reply
            // so that Receive can pair it with this request.
            Assert.Equal("true", (await Receive(socket, "Method", "1")).GetProperty("Require").GetString());
            await Send(socket, new { type = "CheckAuth", Action = "ban", Method = "2" });
            // ban is not in "kick,mute", so Require is "false".
            Assert.Equal("false", (await Receive(socket, "Method", "2")).GetProperty("Require").GetString());
        }

        [Fact]
        public async Task SmallRepliesAndServerPing()
        {
            using ClientWebSocket socket = await Connect();
            // Each small type gets its own reply: refresh echoes type refresh, login_error answers
            // stat OtherLogin, and pong is answered with a ping.
            await Send(socket, new { type = "refresh" });
            await Receive(socket, "type", "refresh");
            await Send(socket, new { type = "login_error" });
            await Receive(socket, "stat", "OtherLogin");
            await Send(socket, new { type = "pong" });
            await Receive(socket, "type", "ping");
            // the timer's pings, 10 seconds apart
            await Receive(socket, "type", "ping", 11);
            // Waiting for one timer ping first aligns the clock, so only the gap to the next ping
            // is timed, within 9 to 11 seconds.
            DateTime ping = DateTime.Now;
            await Receive(socket, "type", "ping", 11);
            Assert.InRange((DateTime.Now - ping).TotalSeconds, 9, 11);
            // a pong is answered to its sender alone
            using ClientWebSocket other = await Connect();
            await Send(socket, new { type = "pong" });
            await Send(socket, new { type = "refresh" });
            // Receive with a null value takes other's very first reply, so a ping reaching other
            // would fail this check.
            Assert.Equal("refresh", (await Receive(other, "type", null)).GetProperty("type").GetString());
        }

        [Fact]
        public async Task LogoutAndClosedSocketLeaveClientList()
        {
            string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString(), c = Guid.NewGuid().ToString();
            using ClientWebSocket first = await Connect(), second = await Connect(), third = await Connect();
            await Login(first, a);
            await Login(second, b);
            // third waits until it has seen b's login before a logs out.
            await Receive(third, "client_name", "nick" + b);
            await Send(first, new { type = "logout" });
            await Receive(third, "type", "logout");
            // second leaves by closing its socket instead of sending logout.
            await second.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            await Login(third, c);
            // Intersecting with this test's three ids ignores other tests' clients; only c may
            // remain, so the logout and the close both removed their users.
            Assert.Equal(new[] { c }, ClientList(await Receive(third, "client_name", "nick" + c)).Intersect(new[] { a, b, c }));
        }
    }
}
