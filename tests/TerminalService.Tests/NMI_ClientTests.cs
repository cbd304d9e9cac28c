/*
 * Runs the NMI terminal end to end through the till client. Each test sends commands with Send,
 * then reads the events the till server pushes with Next, one at a time and in order. The tests
 * share one xUnit collection, so they do not run in parallel. Each closes the terminal in a
 * finally block, and the second test also restores a static terminal variable there, so the next
 * test starts from the same state.
 */
using RBA_SDK;
using Xunit;

namespace TerminalService.Tests
{
    /// <summary>The Ingenico family (NMI_Client over 023 and the RBA stand-in's terminal), through the till server.</summary>
    [Collection("Terminal service")]
    public class NMI_ClientTests
    {
        [Fact]
        public void A_chip_sale_sends_the_terminal_events_to_the_till()
        {
            using (var till = new TillClient())
            {
                // OpenTerm is checked before the try, so CloseTerm only runs for a terminal that
                // actually opened.
                Assert.Equal("1000", (string)till.Send("{'Type':'Transaction','POSModel':'NMI','Command':'OpenTerm','Parameters':{'comPort':'/dev/ttyS1'}}")["Result"]);
                try
                {
                    Assert.Equal("1000", (string)till.Send("{'Type':'Transaction','POSModel':'NMI','Command':'StartNewTrans'}")["Result"]);
                    // The amount 1250 shows up again in the auth tags as 9F02:000000001250,
                    // zero-padded to twelve digits. The till value in CustomParam is the one the
                    // events are checked for.
                    var reply = till.Send("{'Type':'Transaction','POSModel':'NMI','Command':'SetAmount','Parameters':{'amount':'1250'},'CustomParam':{'till':'T1'}}");
                    Assert.Equal("SetAmount executed!", (string)reply["Detail"]);

                    // Each Next returns the following pushed event, so these asserts also fix the
                    // event order: inserted, read, then auth requested.
                    Assert.Equal("EmvCardInserted", (string)till.Next()["Event"]);
                    var read = till.Next();
                    Assert.Equal("EmvCardRead", (string)read["Event"]);
                    Assert.Equal(IngenicoTerminal.CardNumber, (string)read["Parameters"]["maskedCCNumber"]);
                    var auth = till.Next();
                    Assert.Equal("EmvUnencryptedAuthRequested", (string)auth["Event"]);
                    // Events carry the request they follow.
                    Assert.Equal("T1", (string)auth["CustomParam"]["till"]);
                    Assert.Contains("9F02:000000001250;", (string)auth["Parameters"]["emvTags"]);

                    // Gateway tags that the SDK can't read fail the command, and nothing reaches the terminal.
                    Assert.Equal("-0001", (string)till.Send("{'Type':'Transaction','POSModel':'NMI','Command':'SendAuthApproved','Parameters':{'transactionId':'T100','authCode':'123456','emvTagsFromGateway':'8A3030;'}}")["Result"]);
                    // The same tag written as tag, colon, value is accepted, and the terminal then
                    // sends its confirm tags.
                    Assert.Equal("1000", (string)till.Send("{'Type':'Transaction','POSModel':'NMI','Command':'SendAuthApproved','Parameters':{'transactionId':'T100','authCode':'123456','emvTagsFromGateway':'8A:3030;'}}")["Result"]);
                    var update = till.Next();
                    Assert.Equal("UpdateTransactionRequested", (string)update["Event"]);
                    Assert.Contains("9F27:40;", (string)update["Parameters"]["emvConrfirmTags"]);
                    Assert.Equal("TransactionApprovedByChipPostAuthRequest", (string)till.Next()["Event"]);
                    Assert.Equal("EmvCardRemoved", (string)till.Next()["Event"]);
                }
                finally
                {
                    // The CloseTerm result is not asserted, so a failing close cannot hide the
                    // assertion that failed inside the try.
                    till.Send("{'Type':'Transaction','POSModel':'NMI','Command':'CloseTerm'}");
                }
            }
        }

        [Fact]
        public void OpenTerm_fails_on_a_terminal_configured_for_a_newer_sdk_unless_the_till_ignores_config_problems()
        {
            using (var till = new TillClient())
            {
                // Setting the value under key "2" to 99.0 makes the terminal appear configured for
                // a newer SDK.
                IngenicoTerminal.Variables["2"] = "99.0";
                try
                {
                    var refused = till.Send("{'Type':'Admin','POSModel':'NMI','Command':'OpenTerm','Parameters':{'comPort':'/dev/ttyS1'}}");
                    Assert.Equal("-0001", (string)refused["Result"]);
                    // The key is spelled with the "ﬁ" ligature.
                    var opened = till.Send("{'Type':'Admin','POSModel':'NMI','Command':'OpenTerm','Parameters':{'comPort':'/dev/ttyS1','ignoreConﬁgProblems':'true'}}");
                    Assert.Equal("1000", (string)opened["Result"]);
                }
                finally
                {
                    // Resetting the value to 1.0 keeps the changed setting from leaking into later
                    // tests in the collection.
                    IngenicoTerminal.Variables["2"] = "1.0";
                    till.Send("{'Type':'Admin','POSModel':'NMI','Command':'CloseTerm'}");
                }
            }
        }
    }
}
