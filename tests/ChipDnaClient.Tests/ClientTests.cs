using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ChipDnaClient.Tests
{
    /// <summary>The console client's menu keys, started as a user starts it, against the ChipDNA server stand-in.</summary>
    [Collection("ChipDNA console client")]
    public class ClientTests : IDisposable
    {
        private readonly ChipDnaServer.Server server = new ChipDnaServer.Server(0);

        public ClientTests()
        {
            server.Start();
        }

        /// <summary>
        /// In this interpolated verbatim string a doubled quote gives one quote and {{card}} gives
        /// a literal {card}, which the receipt check expects unchanged.
        /// </summary>
        private ClientProcess StartClient() => new ClientProcess(
            $@"<ChipDnaClient TerminalId=""21345678"" SaveReceipt=""true"">
                 <Server>127.0.0.1:{server.Port}</Server>
                 <MerchandiseDescription>Gift {{card}}</MerchandiseDescription>
                 <Command name=""StartTransaction""><Parameter type=""preset"" default=""Kiosk 7"">BATCH_REFERENCE</Parameter></Command>
               </ChipDnaClient>");

        [Fact]
        public void A_started_transaction_is_approved_its_receipt_saved_and_it_can_be_confirmed()
        {
            using (var client = StartClient())
            {
                // P: amount, amount type, type, reference, batch reference, PAN key entry, first store, tipping.
                client.Type("P", "250", "", "", "T-1", "", "", "", "");
                // The test takes the Removed notification as the point by which the result, batch
                // reference and receipt file name have all been printed.
                var output = client.WaitFor("[NOTIFICATION, Removed]");
                Assert.Contains("[TRANSACTION_RESULT=APPROVED]  [REFERENCE=T-1]", output);
                Assert.Contains("[BATCH_REFERENCE=Kiosk 7]", output);
                // The receipt's path is taken from the "Receipt File:" console line; the
                // configuration sets SaveReceipt="true" for this.
                var receipt = File.ReadAllText(Regex.Match(output, "Receipt File: (.*)").Groups[1].Value.Trim());
                // The typed 250 is expected as GBP 2.50, so the amount is entered in pence.
                Assert.Contains("TOTAL: GBP 2.50", receipt);
                Assert.Contains("Gift {card}", receipt);

                // C: reference, amount, gratuity, close transaction.
                client.Type("C", "T-1", "", "", "");
                client.WaitFor("Confirmed Transaction Result: APPROVED");
                client.Type("Q");
                Assert.Equal(0, client.ExitCode());
            }
        }

        [Fact]
        public void Status_card_and_merchant_keys_print_what_the_server_reports()
        {
            using (var client = StartClient())
            {
                client.Type("S", "TMS_STATUS,CHIPDNA_STATUS");
                // Only the two groups named on the prompt are requested, so PAYMENT_DEVICE_STATUS
                // must not appear.
                var output = client.WaitFor("CHIPDNA_STATUS: [ChipDnaServerIssue, None][IsProcessingTransaction, False]");
                Assert.Contains("TMS_STATUS: [DaysUntilConfigUpdateIsRequired, 30]", output);
                Assert.DoesNotContain("PAYMENT_DEVICE_STATUS: [", output);

                client.Type("G");
                client.WaitFor("[CARD_HASH_COLLECTION, [SHA256: ");
                client.Type("N", "");
                client.WaitFor("Card Status: [PaymentDeviceId, PED-1][PaymentDeviceModel, StandInPED][CardInsertionStatus, Inserted]");
                client.Type("W");
                client.WaitFor("Merchant Data: [MerchantId, 100000001]");
                // Q quits, and the client is expected to exit with code 0.
                client.Type("Q");
                Assert.Equal(0, client.ExitCode());
            }
        }

        public void Dispose() => server.Dispose();
    }
}
