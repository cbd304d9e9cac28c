/*
 * Drives PgIngenicoController directly, without the till server, through a subclass that records
 * each terminal callback as a string in a queue. Next takes those strings in order, so a test
 * checks both which events came and their sequence. The terminal behind the controller is
 * IngenicoTerminal's static state, which the service's tests also use. A test that changes
 * IngenicoTerminal.Variables puts the value back in finally, and every test closes the terminal it
 * opened.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PaymentGateway.EmvSdk;
using RBA_SDK;
using Xunit;

namespace TerminalService.Tests
{
    /// <summary>Tests of the terminal state machine over the RBA stand-in's terminal, which is shared with the service's tests.</summary>
    [Collection("Terminal service")]
    public class PaymentGatewayEmvSdkTests
    {
        [Fact]
        public void OpenTerm_refuses_a_terminal_whose_configuration_needs_a_newer_sdk()
        {
            var terminal = new RecordingController();
            // With variable 2 at 99.0, OpenTerm throws with exactly one config error, SdkIsTooOld.
            IngenicoTerminal.Variables["2"] = "99.0";
            try
            {
                var refused = Assert.Throws<TerminalSdkCompatibilityException>(() => terminal.OpenTerm("COM3"));
                Assert.Equal(TerminalSdkCompatibilityException.ConfigError.SdkIsTooOld, Assert.Single(refused.ConfigErrors));
            }
            finally
            {
                // Put back to 1.0 so the next OpenTerm on the shared terminal is not refused.
                IngenicoTerminal.Variables["2"] = "1.0";
                // CloseTerm runs even though OpenTerm threw.
                terminal.CloseTerm();
            }
        }

        [Fact]
        public void Above_the_cvm_limit_the_chip_tags_wait_for_the_signature_and_go_with_it()
        {
            var terminal = new RecordingController();
            Assert.True(terminal.OpenTerm("COM3"));
            try
            {
                terminal.StartNewTrans();
                // Adding 100 puts the amount above CvmLimit: were the limit 5000, the amount sent
                // would be "5100", and signature is the verification the next lines expect.
                terminal.SetAmount((IngenicoTerminal.CvmLimit + 100).ToString());
                // Each Next waits for the next recorded callback, so these asserts also fix the
                // order: card inserted, card read, then the auth request.
                Assert.Equal("EmvCardInserted", terminal.Next());
                Assert.Equal("EmvCardRead", terminal.Next());
                // The recorded text is the method name, then the cvm, then the tags, so
                // "signature" must be the cvm argument.
                Assert.StartsWith("EmvUnencryptedAuthRequested signature", terminal.Next());
                // The approval carries tag 8A with value 3030; the chip's approval and the card's
                // removal follow.
                terminal.SendAuthApproved("T1", "123456", "8A:3030;");
                Assert.Equal("TransactionApprovedByChipPostAuthRequest", terminal.Next());
                Assert.Equal("EmvCardRemoved", terminal.Next());
                terminal.RequestSignature();
                string update = terminal.Next();
                // The chip's confirmation tags, then the signature as the hex of a PNG file.
                Assert.Matches("^UpdateTransactionRequested .*9F27:40;.* 89504e47", update);
            }
            finally
            {
                terminal.CloseTerm();
            }
        }

        /// <summary>
        /// Every event callback is overridden to queue one string: auth requests keep their cvm,
        /// the unencrypted EMV one its tags too, signature and void events their argument, the rest
        /// only their name.
        /// </summary>
        private class RecordingController : PgIngenicoController
        {
            /// <summary>
            /// A thread-safe queue, so Next can block until a callback adds an entry.
            /// </summary>
            private readonly BlockingCollection<string> events = new BlockingCollection<string>();

            public string Next()
            {
                string name;
                // A missing event fails the test after 5 s instead of blocking it.
                Assert.True(events.TryTake(out name, TimeSpan.FromSeconds(5)), "no terminal event");
                return name;
            }

            protected override void AmountRejected() { events.Add("AmountRejected"); }
            protected override void CardWaitingOnAmount() { events.Add("CardWaitingOnAmount"); }
            protected override void EmvCardInserted() { events.Add("EmvCardInserted"); }
            protected override void EmvCardRemoved() { events.Add("EmvCardRemoved"); }
            protected override void EmvCardRead(string pan, string exp, string first, string last) { events.Add("EmvCardRead"); }
            protected override void EmvAuthRequested(string t2, string ksn, string cvm, string mode, string tags, string pin) { events.Add("EmvAuthRequested " + cvm); }
            protected override void EmvUnencryptedAuthRequested(string t1, string t2, string cvm, string mode, string tags, string pin) { events.Add("EmvUnencryptedAuthRequested " + cvm + " " + tags); }
            protected override void TransactionApprovedByChipPostAuthRequest() { events.Add("TransactionApprovedByChipPostAuthRequest"); }
            protected override void TransactionCancelled() { events.Add("TransactionCancelled"); }
            protected override void TransactionDeclinedByChipPriorToAuthRequest() { events.Add("TransactionDeclinedByChipPriorToAuthRequest"); }
            protected override void KeyedAuthRequested(string a, string b, string c, string d, string e) { events.Add("KeyedAuthRequested"); }
            protected override void UnencryptedKeyedAuthRequested(string a, string b, string c) { events.Add("UnencryptedKeyedAuthRequested"); }
            protected override void NfcMsdAuthRequested(string a, string b, string c, string d, string e) { events.Add("NfcMsdAuthRequested"); }
            protected override void UnencryptedNfcMsdAuthRequested(string a, string b) { events.Add("UnencryptedNfcMsdAuthRequested"); }
            protected override void SignatureCaptured(string signature) { events.Add("SignatureCaptured " + signature); }
            protected override void VoidTransactionRequested(string reason) { events.Add("VoidTransactionRequested " + reason); }
            protected override void SwipedAuthRequested(string a, string b, string c, string d, string e, string f) { events.Add("SwipedAuthRequested"); }
            protected override void UnencryptedSwipedAuthRequested(string a, string b, string c) { events.Add("UnencryptedSwipedAuthRequested"); }
            /// <summary>
            /// Tags and signature are joined by a space, the order the test's pattern expects: tags
            /// first, then the signature hex.
            /// </summary>
            protected override void UpdateTransactionRequested(string emvConfirmTags = "", string signature = "") { events.Add("UpdateTransactionRequested " + emvConfirmTags + " " + signature); }
        }
    }
}
