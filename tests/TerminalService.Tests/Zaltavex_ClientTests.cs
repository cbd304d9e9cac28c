/*
 * Runs the ChipDNA path through the till server against a ChipDnaServer.Server created with port 0
 * in the test; its actual port is written into chipdna.config.xml before Init. Besides direct
 * replies, the service pushes events to the till, such as the transaction's progress and an error
 * for a lost server. So the tests read messages until the one they expect, and take the error
 * event before the till is disposed.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace TerminalService.Tests
{
    /// <summary>The ChipDNA family (Zaltavex_Client over the ClientLib), through the till server, against the ChipDNA server stand-in.</summary>
    [Collection("Terminal service")]
    public class Zaltavex_ClientTests
    {
        [Fact]
        public void A_sale_is_answered_2002_and_its_events_reach_the_till()
        {
            using (var till = new TillClient())
            using (var server = new ChipDnaServer.Server(0))
            {
                server.Start();
                till.SetConfig("chipdna.config.xml", "/ChipDnaServer/Socket", "127.0.0.1:" + server.Port);
                Assert.Equal("6000", (string)till.Send("{'Type':'Admin','POSModel':'Zaltavex','Command':'Init'}")["Result"]);

                var reply = till.Send("{'Type':'Transaction','POSModel':'Zaltavex','Command':'StartTransaction','CustomParam':{'till':'T1'},"
                    + "'Parameters':{'AMOUNT':'1250','CURRENCY':'GBP','REFERENCE':'R-1','TRANSACTION_TYPE':'Sale'}}");
                // The StartTransaction reply, 2002 here, comes before the transaction ends; the
                // outcome arrives later as an event.
                Assert.Equal("2002", (string)reply["Result"]);
                Assert.Equal("R-1", (string)reply["Response"]["REFERENCE"]);

                JObject message;
                do
                {
                    message = till.Next();
                    // Every event of this transaction carries the till's CustomParam, checked on
                    // each one up to the finished event.
                    Assert.Equal("T1", (string)message["CustomParam"]["till"]);
                }
                while ((string)message["Event"] != "ClientLibOnTransactionFinished");
                Assert.Equal("APPROVED", (string)message["Parameters"]["TRANSACTION_RESULT"]);

                var status = till.Send("{'Type':'Transaction','POSModel':'Zaltavex','Command':'GetStatus'}");
                // Events left from the transaction may come before the GetStatus reply, so
                // messages are skipped until one whose Command is GetStatus.
                while ((string)status["Command"] != "GetStatus")
                {
                    status = till.Next();
                }
                Assert.Equal("2000", (string)status["Result"]);
                Assert.Equal("None", (string)status["Response"]["CHIPDNA_STATUS"]["ChipDnaServerIssue"]);
                server.Dispose();
                // The client's error event for the lost server goes to this till, not a later test's.
                while ((string)till.Next()["Event"] != "ChipDnaClientLibOnErrorEvent")
                {
                }
            }
        }

        [Fact]
        public void A_lost_chipdna_server_reaches_the_till_as_an_error_event()
        {
            using (var till = new TillClient())
            {
                using (var server = new ChipDnaServer.Server(0))
                {
                    server.Start();
                    till.SetConfig("chipdna.config.xml", "/ChipDnaServer/Socket", "127.0.0.1:" + server.Port);
                    Assert.Equal("6000", (string)till.Send("{'Type':'Admin','POSModel':'Zaltavex','Command':'Init'}")["Result"]);
                    Assert.Equal("2000", (string)till.Send("{'Type':'Transaction','POSModel':'Zaltavex','Command':'GetVersion'}")["Result"]);
                }
                // Leaving the server's using block disposes it; the next message is the error
                // event, whose RaisedException text mentions "lost".
                var error = till.Next();
                Assert.Equal("ChipDnaClientLibOnErrorEvent", (string)error["Event"]);
                Assert.Contains("lost", (string)error["Parameters"]["RaisedException"]);
                // A request to the missing server is answered with the ClientLib's exception.
                Assert.Equal("2001", (string)till.Send("{'Type':'Transaction','POSModel':'Zaltavex','Command':'GetVersion'}")["Result"]);
            }
        }
    }
}
