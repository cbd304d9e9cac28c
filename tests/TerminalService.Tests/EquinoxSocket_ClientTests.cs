/*
 * Checks the Equinox socket path end to end. The service runs a socket server on the port set in
 * config.xml, and the terminal connects to it as a client. A till's sale request is passed to that
 * terminal, and the terminal's reply is passed back to the till. Init sets the port, starts the
 * server and the terminal; SendToTerminal retries because the terminal's connection may not be in
 * place when the first request arrives.
 */
using System.Threading;
using EquinoxSocketTerminal;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TerminalService.Tests
{
    /// <summary>The Equinox socket family (EquinoxSocket_Client and its socket server), through the till server, against the Equinox socket terminal stand-in.</summary>
    [Collection("Terminal service")]
    public class EquinoxSocket_ClientTests
    {
        /// <summary>
        /// Only the header's transaction ends in 'sale'}, which is what the second test replaces to
        /// build an illegal request while Command stays sale.
        /// </summary>
        private const string Sale = "{'Type':'Transaction','POSModel':'EquinoxSocket','Command':'sale','CustomParam':{'till':'T1'},"
            + "'header':{'version':'1','indicator':'C','transaction':'sale'},'data':{'amount':'1250','invoice':'42'}}";

        /// <summary>Opens the socket server on a free port and returns the terminal that connects to it.</summary>
        private static Terminal Init(TillClient till)
        {
            int port = TillClient.FreePort();
            till.SetConfig("config.xml", "/CTIS/SocketServerPort", port.ToString());
            // Init brings two messages: the 1001 reply, then one with 2000. The second must be
            // taken off the queue here, because Send returns whatever message comes next.
            Assert.Equal("1001", (string)till.Send("{'Type':'Admin','POSModel':'EquinoxSocket','Command':'Init'}")["Result"]);
            Assert.Equal("2000", (string)till.Next()["Result"]);
            // The terminal is the client and connects to the server the service has just opened on
            // this port.
            var terminal = new Terminal("127.0.0.1", port);
            terminal.Start();
            return terminal;
        }

        /// <summary>Sends a request, again while the terminal is not connected yet.</summary>
        private static JObject SendToTerminal(TillClient till, string request)
        {
            JObject reply = till.Send(request);
            // Up to 50 tries 100 ms apart, about 5 s in all, while the reply still reports no
            // connection; any other reply ends the loop at once and is returned.
            for (int i = 0; i < 50 && (string)reply["Detail"] == "No Socket Connection, sending data fail!"; i++)
            {
                Thread.Sleep(100);
                reply = till.Send(request);
            }
            return reply;
        }

        [Fact]
        public void A_sale_goes_to_the_terminal_that_connected_and_its_reply_reaches_the_till()
        {
            using (var till = new TillClient())
            using (Init(till))
            {
                var reply = SendToTerminal(till, Sale);
                Assert.Equal("2000", (string)reply["Result"]);
                Assert.Equal("T1", (string)reply["CustomParam"]["till"]);
                Assert.Equal("00", (string)reply["Parameters"]["header"]["response"]);
                Assert.Equal("APPROVED", (string)reply["Parameters"]["data"]["hostResponseText"]);
                Assert.Equal("42", (string)reply["Parameters"]["data"]["invoice"]);

                // After StopSocketServer the link is gone, so a plain Send of the same sale,
                // without retries, gets the no-connection detail.
                Assert.Equal("2000", (string)till.Send("{'Type':'Admin','POSModel':'EquinoxSocket','Command':'StopSocketServer'}")["Result"]);
                Assert.Equal("No Socket Connection, sending data fail!", (string)till.Send(Sale)["Detail"]);
            }
        }

        [Fact]
        public void Illegal_requests_are_answered_2002_and_a_closed_link_is_released()
        {
            using (var till = new TillClient())
            {
                try
                {
                    using (Init(till))
                    {
                        // SendToTerminal's retries cover the connection; the refusal itself comes
                        // back as 2002.
                        var refused = SendToTerminal(till, Sale.Replace("'sale'}", "'topup'}"));
                        Assert.Equal("2002", (string)refused["Result"]);
                        Assert.Equal("Illegal request message!", (string)refused["Detail"]);
                        // Data without a header is answered with this Detail.
                        Assert.Equal("Header is a must!", (string)till.Send("{'Type':'Transaction','POSModel':'EquinoxSocket','Command':'sale','data':{}}")["Detail"]);
                    }
                    // The terminal has gone: the service lets the link go and says so to the next request.
                    Thread.Sleep(500);
                    // The half-second pause gives the service time to notice the terminal's closed
                    // link before this request.
                    Assert.Equal("No Socket Connection, sending data fail!", (string)till.Send(Sale)["Detail"]);
                }
                finally
                {
                    // This runs even when an assertion fails, so the server's port is stopped
                    // before the next test in the collection.
                    till.Send("{'Type':'Admin','POSModel':'EquinoxSocket','Command':'StopSocketServer'}");
                }
            }
        }
    }
}
