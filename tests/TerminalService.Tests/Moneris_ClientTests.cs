/*
 * Drives card transactions through a till server client, which sends JSON requests for the
 * POSModel named in each request to a local terminal, and checks the JSON replies. Each test
 * disposes its own till client and terminal, and Init must run first: it starts the terminal,
 * writes its port into the till server's config.xml and expects 6000 from the Init admin command.
 * Transaction builds a request whose Parameters repeat the transaction type and carry the amount
 * and an optional authorisation code, with the other fields fixed or empty.
 */
using System;
using MonerisTerminal;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TerminalService.Tests
{
    /// <summary>The Moneris family (Moneris_Client over its ECR protocol), through the till server, against the Moneris terminal stand-in.</summary>
    [Collection("Terminal service")]
    public class Moneris_ClientTests
    {
        private static void Init(TillClient till, Terminal terminal)
        {
            terminal.Start();
            // The terminal's port is written before the Init command is sent.
            till.SetConfig("config.xml", "/CTIS/Moneris/TerminalPort", terminal.Port.ToString());
            Assert.Equal("6000", (string)till.Send("{'Type':'Admin','POSModel':'Moneris','Command':'Init'}")["Result"]);
        }

        private static JObject Transaction(TillClient till, string transtype, string amount, string authcode = "")
        {
            // Built by concatenation as single-quoted JSON, so no value may hold a single quote;
            // CustomParam comes back unchanged in the reply.
            return till.Send("{'Type':'Transaction','POSModel':'Moneris','Command':'" + transtype + "','CustomParam':{'till':'T1'},'Parameters':{'transtype':'"
                + transtype + "','amount':'" + amount + "','tender':'1','clerkID':'7','invoice':'42','upay':'','authcode':'" + authcode + "','enrexref':'','dccflg':'','seqnum':''}}");
        }

        [Fact]
        public void A_purchase_is_approved_and_one_the_issuer_declines_is_answered_declined()
        {
            using (var till = new TillClient())
            using (var terminal = new Terminal(0))
            {
                Init(till, terminal);
                var approved = Transaction(till, "PURCHASE", "1250");
                // An approved purchase and a declined one both have Result 2000; the decline shows
                // only in ResText and an empty authcode.
                Assert.Equal("2000", (string)approved["Result"]);
                Assert.Equal("T1", (string)approved["CustomParam"]["till"]);
                Assert.Equal("PURCHASE", (string)approved["Parameters"]["transtype"]);
                Assert.Equal("APPROVED", (string)approved["Parameters"]["ResText"]);
                Assert.Equal("1250", (string)approved["Parameters"]["transAmount"]);
                Assert.NotEqual("", (string)approved["Parameters"]["authcode"]);

                // 1301 is declined where 1250 was approved.
                var declined = Transaction(till, "PURCHASE", "1301");
                Assert.Equal("2000", (string)declined["Result"]);
                Assert.Equal("DECLINED", (string)declined["Parameters"]["ResText"]);
                Assert.Equal("", (string)declined["Parameters"]["authcode"]);
            }
        }

        [Fact]
        public void Each_transaction_type_reaches_the_terminal_and_the_batch_close_reports_its_totals()
        {
            using (var till = new TillClient())
            using (var terminal = new Terminal(0))
            {
                Init(till, terminal);
                var preauth = Transaction(till, "PREAUTH", "5000")["Parameters"];
                Assert.Equal("PREAUTH", (string)preauth["transtype"]);
                // The advice carries the authorisation code returned for the preauth.
                var advice = Transaction(till, "ADVICE", "4500", (string)preauth["authcode"])["Parameters"];
                Assert.Equal("ADVICE", (string)advice["transtype"]);
                var refund = Transaction(till, "REFUND", "200")["Parameters"];
                Assert.Equal("REFUND", (string)refund["transtype"]);
                // A correction names the transaction it corrects by amount and authorisation code.
                var correction = Transaction(till, "PURCHASECORRECTION", "4500", (string)advice["authcode"])["Parameters"];
                Assert.Equal("APPROVED", (string)correction["ResText"]);
                // With code 999999 the refund correction is declined, unlike the purchase
                // correction that named the advice's code.
                var refundCorrection = Transaction(till, "REFUNDCORRECTION", "200", "999999")["Parameters"];
                Assert.Equal("REFUNDCORRECTION", (string)refundCorrection["transtype"]);
                Assert.Equal("DECLINED", (string)refundCorrection["ResText"]);
                var balance = Transaction(till, "BALANCE", "")["Parameters"];
                Assert.Equal("BALANCE", (string)balance["transtype"]);
                // The balance due is the terminal's credit limit plus the 200 refund.
                Assert.Equal((Terminal.CreditLimit + 200).ToString(), (string)balance["balancedue"]);

                var close = Transaction(till, "CLOSE", "");
                Assert.Equal("2000", (string)close["Result"]);
                Assert.Equal("BATCHCLOSE", (string)close["Parameters"]["transtype"]);
                // One purchase of 4500, the advice's amount; one refund; and one correction,
                // though two were sent and the second was declined.
                Assert.Equal("1", (string)close["Parameters"]["purchCount"]);
                Assert.Equal("4500", (string)close["Parameters"]["purchamt"]);
                Assert.Equal("1", (string)close["Parameters"]["refundcount"]);
                Assert.Equal("1", (string)close["Parameters"]["correctioncount"]);
            }
        }

        [Fact]
        public void A_terminal_that_sends_the_receipt_first_is_asked_for_the_final_reply()
        {
            using (var till = new TillClient())
            using (var terminal = new Terminal(0, receiptFirst: true))
            {
                Init(till, terminal);
                var purchase = Transaction(till, "PURCHASE", "1250");
                Assert.Equal("2000", (string)purchase["Result"]);
                // Status 00 and APPROVED come from the final reply, not from the receipt sent
                // ahead of it.
                Assert.Equal("00", (string)purchase["Parameters"]["status"]);
                Assert.Equal("APPROVED", (string)purchase["Parameters"]["ResText"]);
            }
        }

        [Fact]
        public void A_reply_that_arrives_in_two_segments_is_read_whole()
        {
            using (var till = new TillClient())
            using (var terminal = new Terminal(0, segmented: true))
            {
                Init(till, terminal);
                var purchase = Transaction(till, "PURCHASE", "1250")["Parameters"];
                Assert.Equal("APPROVED", (string)purchase["ResText"]);
                // TerminalID has to be read from the reply after both segments are joined.
                Assert.Equal(Terminal.TerminalId, (string)purchase["TerminalID"]);
            }
        }

        [Fact]
        public void A_request_the_terminal_refuses_with_NAK_fails_with_2001()
        {
            using (var till = new TillClient())
            using (var terminal = new Terminal(0))
            {
                Init(till, terminal);
                // An empty amount is left out of the request; the terminal can't run a purchase without one.
                var refused = Transaction(till, "PURCHASE", "");
                // A refused request yields 2001 instead of the 2000 of every completed
                // transaction.
                Assert.Equal("2001", (string)refused["Result"]);
            }
        }
    }
}
