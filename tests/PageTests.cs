/*
 * Fetches pages of the running site over HTTP and checks that each contains a marker text from its
 * view; the /Web page must reference the chat socket's handler path.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The pages of the started site (./start.sh).
    /// </summary>
    public class PageTests
    {
        /// <summary>
        /// The port comes from PORT and defaults to 8080; ChatTests also builds its socket URL from
        /// this.
        /// </summary>
        public static readonly string Site = "127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "8080");
        private static readonly HttpClient http = new HttpClient();

        [Theory]
        [InlineData("/", "<h2>Home</h2>")]
        [InlineData("/Home/About", "<h3>Your application description page.</h3>")]
        [InlineData("/Home/Contact", "<h3>Your contact page.</h3>")]
        [InlineData("/Web", "/WebSocket/WebSocketsServer2.ashx")]
        public async Task PageShowsItsView(string path, string text)
        {
            Assert.Contains(text, await http.GetStringAsync("http://" + Site + path));
        }
    }
}
