/*
 * Checks the service's request parsing, dispatch and config handling end to end. Each test opens a
 * TillClient, which starts the till server on a free loopback port over its own copy of the config
 * files. It then sends JSON requests, written with single quotes that Send turns into double
 * quotes, and checks the Result, Detail and Parameters of each reply. The tests share the
 * "Terminal service" collection, so xunit runs them one at a time; TillClient sets static
 * CTISFunctions paths and starts the static TillServer.
 */
using Xunit;

namespace TerminalService.Tests
{
    /// <summary>The request parser, the dispatcher and the service settings, through the till server.</summary>
    [Collection("Terminal service")]
    public class CTISFunctionsTests
    {
        [Fact]
        public void Requests_the_service_cannot_route_are_answered_with_minus_0001()
        {
            // Each test gets its own folder and server, and Dispose deletes the folder, so config
            // writes here never reach another test's files.
            using (var till = new TillClient())
            {
                // Text that is not JSON still gets an answer on the socket, with -0001 as its
                // Result.
                Assert.Equal("-0001", (string)till.Send("not json")["Result"]);
                // The test expects no route for a Verifone POSModel.
                var unknown = till.Send("{'Type':'Transaction','POSModel':'Verifone','Command':'sale','CustomParam':{'lane':3}}");
                Assert.Equal("-0001", (string)unknown["Result"]);
                // CustomParam comes back even on a request that could not be routed, and lane
                // keeps its numeric value.
                Assert.Equal(3, (int)unknown["CustomParam"]["lane"]);
            }
        }

        [Fact]
        public void Moneris_requests_reach_the_terminal_link_and_report_a_missing_terminal()
        {
            using (var till = new TillClient())
            {
                // FreePort's port has just been released, so nothing listens there; Init still
                // answers 6000, and the Purchase below answers 2004.
                till.SetConfig("config.xml", "/CTIS/Moneris/TerminalPort", TillClient.FreePort().ToString());
                Assert.Equal("6000", (string)till.Send("{'Type':'Admin','POSModel':'Moneris','Command':'Init'}")["Result"]);
                // Every Moneris parameter, amount included, is sent as a string inside Parameters.
                var purchase = till.Send("{'Type':'Transaction','POSModel':'Moneris','Command':'Purchase','Parameters':{'transtype':'PURCHASE','amount':'1250','tender':'1','clerkID':'1','invoice':'42','upay':'0'}}");
                Assert.Equal("2004", (string)purchase["Result"]);
                // Without Parameters there is no Moneris request to pack.
                Assert.Equal("2003", (string)till.Send("{'Type':'Transaction','POSModel':'Moneris','Command':'Purchase'}")["Result"]);
            }
        }

        [Fact]
        public void Equinox_requests_reach_their_terminal_links_and_report_a_missing_terminal()
        {
            using (var till = new TillClient())
            {
                // No Init was sent, so no terminal is connected; the request carries the header
                // and data objects the socket path takes, and the Detail reports the missing
                // connection.
                var socket = till.Send("{'Type':'Transaction','POSModel':'EquinoxSocket','Command':'sale','header':{'version':'1','indicator':'C','transaction':'sale'},'data':{'amount':'1250'}}");
                Assert.Equal("No Socket Connection, sending data fail!", (string)socket["Detail"]);
                // Writing to the closed port throws; the dispatcher answers with the exception.
                var serial = till.Send("{'Type':'Transaction','POSModel':'EquinoxSerial','Command':'sale','Indicator':'C','Parameters':{'amount':'1250'}}");
                // COMPort is left as the shipped config.xml has it.
                Assert.Equal("2001", (string)serial["Result"]);
            }
        }

        [Fact]
        public void Config_xml_is_read_and_written_key_by_key()
        {
            using (var till = new TillClient())
            {
                // GetConfig fills each key named in Parameters with its value from config.xml; the
                // values sent are empty.
                var read = till.Send("{'Type':'Admin','POSModel':'Zaltavex','Command':'GetConfig','FileName':'config.xml','Parameters':{'TerminalIP':'','SocketServerPort':'','Nothing':''}}");
                Assert.Equal("5002", (string)read["Result"]);
                // This value comes from the copied config.xml as shipped, with no SetConfig before
                // it.
                Assert.Equal("127.0.0.1", (string)read["Parameters"]["TerminalIP"]);
                // An unknown key gets NOT FOUND in its place, and with it in the request the
                // Result is 5002.
                Assert.Equal("NOT FOUND", (string)read["Parameters"]["Nothing"]);

                // Each key is found by element name wherever it sits in config.xml, as the reads
                // below show: TerminalPort under Moneris, SocketServerPort directly under CTIS,
                // COMPort under EquinoxSerial.
                var write = till.Send("{'Type':'Admin','POSModel':'Zaltavex','Command':'SetConfig','FileName':'config.xml','Parameters':{'TerminalPort':'9100','SocketServerPort':'55556','COMPort':'/dev/ttyUSB0'}}");
                Assert.Equal("5000", (string)write["Result"]);
                Assert.Equal("9100", till.ConfigValue("config.xml", "/CTIS/Moneris/TerminalPort"));
                Assert.Equal("55556", till.ConfigValue("config.xml", "/CTIS/SocketServerPort"));
                Assert.Equal("/dev/ttyUSB0", till.ConfigValue("config.xml", "/CTIS/EquinoxSerial/COMPort"));
                // A key config.xml doesn't have is refused, not added.
                Assert.Equal("5002", (string)till.Send("{'Type':'Admin','POSModel':'Zaltavex','Command':'SetConfig','FileName':'config.xml','Parameters':{'Nothing':'1'}}")["Result"]);
            }
        }

        [Fact]
        public void Chipdna_config_values_are_set_on_the_first_terminal_and_device()
        {
            using (var till = new TillClient())
            {
                // Socket lands on the ChipDnaServer element and Port on the first PaymentDevice
                // element. Terminals is answered NOT FOUND, and the Result is 5002, yet the other
                // two values are still saved, as the next lines check.
                var write = till.Send("{'Type':'Admin','POSModel':'Zaltavex','Command':'SetConfig','FileName':'chipdna.config.xml','Parameters':{'Socket':'127.0.0.1:1870','Port':'/dev/ttyUSB1','Terminals':'x'}}");
                Assert.Equal("5002", (string)write["Result"]);
                Assert.Equal("127.0.0.1:1870", till.ConfigValue("chipdna.config.xml", "/ChipDnaServer/Socket"));
                Assert.Equal("/dev/ttyUSB1", till.ConfigValue("chipdna.config.xml", "//PaymentDevice/Port"));
                Assert.Equal("NOT FOUND", (string)write["Parameters"]["Terminals"]);
                var read = till.Send("{'Type':'Admin','POSModel':'Zaltavex','Command':'GetConfig','FileName':'chipdna.config.xml','Parameters':{'Socket':'','Port':''}}");
                // Both keys exist here, and the read of chipdna.config.xml answers 5001.
                Assert.Equal("5001", (string)read["Result"]);
                Assert.Equal("/dev/ttyUSB1", (string)read["Parameters"]["Port"]);
            }
        }
    }
}
