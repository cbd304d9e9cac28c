/*
 * Checks the HTTP helpers that the kiosk's request handling uses. A local WebSocketSharp
 * HttpServer echoes a query value and the raw request body back through WriteJson. A second test
 * traces how ParseQueryString treats marks, encoding, repeated keys and pairs without a value.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TORMEVEL;
using WebSocketSharp.Server;
using Xunit;

namespace Kiosk.Tests
{
    public class HelpersTests
    {
        [Fact]
        public async Task WriteJson_RepliesWithTheQueryAndBodyReadByTheHelpers()
        {
            // FreePort supplies the port for the server to listen on.
            var port = TormevelService.FreePort();
            var server = new HttpServer(IPAddress.Loopback, port);
            // As Program.OnHttpRequest and HttpRequest read refnr and answer with WriteJson.
            server.OnPost += (_, e) =>
            {
                e.Response.SendChunked = true;
                var query = Helpers.ParseQueryString(new UriBuilder(e.Request.Url).Query);
                // The reply holds refnr from the query and the request body read by
                // GetRequestPostData.
                Task.Run(() => e.Response.WriteJson(new { refnr = query["refnr"], body = Helpers.GetRequestPostData(e.Request) })).Wait();
            };
            server.Start();
            try
            {
                using (var client = new HttpClient())
                {
                    // "order%3A1" should arrive decoded as "order:1". The body is echoed as a
                    // string, so its quotes are escaped in the indented JSON reply. That reply
                    // uses the platform's newline.
                    var reply = await client.PostAsync($"http://127.0.0.1:{port}/transaction/do?refnr=order%3A1",
                        new StringContent("{\"order\":{}}", Encoding.UTF8));
                    Assert.Equal("application/json", reply.Content.Headers.ContentType.MediaType);
                    Assert.Equal("{\r\n  \"refnr\": \"order:1\",\r\n  \"body\": \"{\\\"order\\\":{}}\"\r\n}".Replace("\r\n", Environment.NewLine),
                        await reply.Content.ReadAsStringAsync());
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ParseQueryString_TrimsTheMark_DecodesValues_JoinsRepeatedKeys_DropsPairsWithoutValue()
        {
            // Trace: the leading ? is removed and %20 becomes a space. The two refnr values are
            // joined as "1,2". flag has no value, so it is absent. x=y=z keeps only "y".
            var query = Helpers.ParseQueryString("?reference=a%20b&flag&refnr=1&refnr=2&x=y=z");

            Assert.Equal("a b", query["reference"]);
            Assert.Equal("1,2", query["refnr"]);
            Assert.Null(query["flag"]);
            Assert.Equal("y", query["x"]);
        }
    }
}
