// Stands in for the ChipDNA Server's transaction processing together with its payment device (PED) and a
// cardholder with one test card: answers every request of the ChipDNA ClientLib and, for a card transaction,
// raises the event sequence a card transaction gives, computed from the request (amount, reference, type):
//   TransactionUpdate UPDATE=CardRequested, CardNotification NOTIFICATION=Inserted, [TransactionPause],
//   UPDATE=PinEntryStarted, UPDATE=OnlineAuthRequested, [VoiceReferral | DeferredAuthorization |
//   SignatureVerificationRequested], TransactionFinished, UPDATE=CardRemovalRequested, NOTIFICATION=Removed.
// The last two digits of AMOUNT (minor units) choose the path; every other amount is approved:
//   01 declined, 02 voice referral, 03 deferred authorization, 04 signature verification, 05 paused until ContinueTransaction,
//   06 no card is presented: declined after CardRequested, with no card events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ChipDnaServer
{
    public class PaymentDevice
    {
        public const string DeviceId = "PED-1";
        public const string DeviceModel = "StandInPED";
        public const int StepMs = 250;

        private readonly object sync = new object();
        private readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();
        private readonly DateTime started = DateTime.Now;
        private DateTime lastConfigUpdate = DateTime.Now;
        private int lastTransactionId;
        private Flow current;
        private bool cardInserted;
        private bool passThruOpen;
        private string cardNotificationEvents = "Transactions";
        private string idleMessage = "WELCOME";

        public static Params Error(string code, string description = null)
        {
            var error = new Params { { "ERRORS", code } };
            if (description != null)
                error.Add("ERROR_DESCRIPTION", description);
            return error;
        }

        public Params Handle(Connection client, string command, Params p, string terminalId)
        {
            lock (sync)
            {
                switch (command)
                {
                    case "GetStatus": return GetStatus(p);
                    case "GetVersion": return Versions();
                    case "GetCardStatus":
                        if (p.Has("CARD_NOTIFICATION_EVENTS"))
                            cardNotificationEvents = p["CARD_NOTIFICATION_EVENTS"];
                        return new Params { { "CARD_STATUS", Xml.CardStatus(cardInserted) } };
                    case "GetMerchantData": return new Params { { "MERCHANT_DATA", Xml.MerchantData() } };
                    case "SetIdleMessage":
                        idleMessage = p["IDLE_MESSAGE"] ?? "WELCOME";
                        Console.WriteLine($"[{DeviceId}] idle screen: {idleMessage}");
                        return new Params();
                    case "StartTransaction": return StartTransaction(client, p, terminalId);
                    case "TerminateTransaction": return TerminateTransaction(p);
                    case "UpdateTransactionParameters": return UpdateTransactionParameters(client, p);
                    case "ContinueTransaction":
                    case "ContinueVoiceReferral":
                    case "ContinueDeferredAuthorization":
                    case "ContinueSignatureVerification":
                        if (current?.WaitingFor != command)
                            return Error("InvalidTransactionState", $"No transaction is waiting for {command}");
                        current.Continue(p);
                        return new Params();
                    case "ConfirmTransaction": return ConfirmTransaction(p);
                    case "VoidTransaction": return VoidTransaction(p);
                    case "LinkedRefundTransaction": return LinkedRefundTransaction(p, terminalId);
                    case "GetTransactionInformation":
                        return Find(p["REFERENCE"], out Transaction found, out Params error) ? found.Information() : error;
                    case "GetCardDetails": return GetCardDetails(client);
                    case "ReleaseCard":
                        if (current != null)
                            return Error("TransactionInProgress");
                        if (!cardInserted)
                            return Error("NoCardInserted");
                        cardInserted = false;
                        Notify(client, "Removed", false);
                        return new Params();
                    case "RequestTmsUpdate":
                        if (current != null)
                            return Error("TransactionInProgress");
                        lastConfigUpdate = DateTime.Now;
                        // This stub reports every TMS update as Success after a fixed delay
                        // without contacting any terminal management system, whereas a real update
                        // depends on that exchange and can fail.
                        Later(() => client.SendEvent("TmsUpdate", new Params
                        {
                            { "TMS_REQUEST_TYPE", p["TMS_REQUEST_TYPE"] ?? "TmsConfiguration" },
                            { "UPDATE_TYPE", p["UPDATE_TYPE"] ?? "Partial" }, { "RESULT", "Success" }
                        }));
                        return new Params();
                    case "CustomCommand": return p;
                    case "RunRequestQueue":
                        // The stand-in's payment platform is always reachable, so no request is ever queued.
                        if (p.Has("REQUEST_QUEUE_TYPE") && !new[] { "Pending", "Failed", "PendingAndFailed" }.Contains(p["REQUEST_QUEUE_TYPE"], StringComparer.OrdinalIgnoreCase))
                            return Error("InvalidRequestQueueType");
                        Later(() => client.SendEvent("RequestQueueRunCompleted", new Params
                        {
                            { "REQUEST_QUEUE_TYPE", p["REQUEST_QUEUE_TYPE"] ?? "Pending" },
                            { "REQUEST_QUEUE_RUN_TOTAL", "0" }, { "REQUEST_QUEUE_RUN_SUCCEEDED", "0" }, { "REQUEST_QUEUE_RUN_FAILED", "0" }
                        }));
                        return new Params();
                    case "ConnectAndConfigure":
                        if (current != null)
                            return Error("TransactionInProgress");
                        // This stub always reports Success and the device as available, whereas a
                        // real server connects to and configures the payment device and can report
                        // a failure with error information.
                        Later(() =>
                        {
                            client.SendEvent("ConnectAndConfigure", new Params { { "PAYMENT_DEVICE_IDENTIFIER", DeviceId }, { "RESULT", "Success" } });
                            client.SendEvent("PaymentDeviceAvailabilityChange", new Params
                            {
                                { "PAYMENT_DEVICE_IDENTIFIER", DeviceId }, { "IS_AVAILABLE", "True" },
                                { "AVAILABILITY_ERROR_INFORMATION", "<AvailabilityErrorInformation />" }
                            });
                        });
                        return new Params();
                    case "OpenPassThruSession":
                    case "ClosePassThruSession":
                    case "SendPassThruCommand":
                        return PassThru(client, command, p);
                    default:
                        return Error("UnknownCommand", command);
                }
            }
        }

        private Params GetStatus(Params p)
        {
            var all = new Dictionary<string, Func<string>>
            {
                { "VERSION_INFORMATION", () => Xml.Versions(Versions()) },
                { "CHIPDNA_STATUS", () => Xml.ServerStatus(current != null) },
                { "PAYMENT_DEVICE_STATUS", () => Xml.PaymentDeviceStatus(current != null) },
                { "REQUEST_QUEUE_STATUS", Xml.RequestQueueStatus },
                { "TMS_STATUS", () => Xml.TmsStatus(30 - (int)(DateTime.Now - lastConfigUpdate).TotalDays, lastConfigUpdate) },
                { "PAYMENT_PLATFORM_STATUS", Xml.PaymentPlatformStatus }
            };
            // Only the parts named in the request, or all of them when none is named.
            var requested = all.Keys.Where(key => p.Any(q => q.Key == key)).ToList();
            var status = new Params();
            foreach (var key in requested.Count > 0 ? requested : all.Keys.ToList())
                status.Add(key, all[key]());
            return status;
        }

        private Params Versions() => new Params
        {
            { "ChipDnaServer", Assembly.GetExecutingAssembly().GetName().Version.ToString() },
            { "PaymentDevice", $"{DeviceModel} {DeviceId}" }
        };

        private Params StartTransaction(Connection client, Params p, string terminalId)
        {
            if (current != null)
                return Error("TransactionInProgress");
            if (passThruOpen)
                return Error("PassThruSessionOpen");
            if (!int.TryParse(p["AMOUNT"], NumberStyles.None, CultureInfo.InvariantCulture, out int amount) || amount <= 0)
                return Error("InvalidAmount", "AMOUNT must be a positive number of minor units");
            if (!p.Has("REFERENCE"))
                return Error("ReferenceMissing");
            if (transactions.ContainsKey(p["REFERENCE"]))
                return Error("ReferenceAlreadyUsed");

            var transaction = new Transaction
            {
                Reference = p["REFERENCE"],
                Type = p["TRANSACTION_TYPE"] ?? "Sale",
                Amount = amount,
                BatchReference = p["BATCH_REFERENCE"],
                TerminalId = terminalId,
                Id = (++lastTransactionId).ToString("D8")
            };
            var flow = current = new Flow(client, transaction);
            new Thread(() => Run(flow)) { IsBackground = true, Name = "ChipDnaServer transaction" }.Start();
            return new Params { { "REFERENCE", transaction.Reference } };
        }

        /// <summary>The card transaction on the device, step by step (see the top of this file).</summary>
        private void Run(Flow flow)
        {
            var t = flow.Transaction;
            string declined = null;
            try
            {
                if (!cardInserted)
                {
                    flow.Step("TransactionUpdate", "UPDATE", "CardRequested");
                    if (t.Amount % 100 != 6)
                    {
                        flow.Step("CardNotification", "NOTIFICATION", "Inserted");
                        cardInserted = true;
                    }
                }
                if (t.Amount % 100 == 5 && flow.Wait("TransactionPause", t.Reference, "ContinueTransaction").IsTrue("FORCE_DECLINE"))
                    declined = "ForcedDecline";
                if (cardInserted)
                {
                    flow.Step("TransactionUpdate", "UPDATE", "PinEntryStarted");
                    flow.Step("TransactionUpdate", "UPDATE", "OnlineAuthRequested");
                    flow.PastOnlineAuth = true;
                }
                else
                    declined = "CardNotPresented";
                t.AuthDateTime = DateTime.Now;
                // In this stub the authorisation code is computed from the transaction ID without
                // contacting any host, whereas on a real server it comes from the authorisation
                // response of the acquirer or the card.
                t.AuthCode = (100000 + int.Parse(t.Id) * 7919 % 900000).ToString();
                switch (declined == null ? t.Amount % 100 : 0)
                {
                    case 1:
                        declined = "DeclinedByIssuer";
                        break;
                    case 2:
                        var referral = flow.Wait("VoiceReferral", t.Reference, "ContinueVoiceReferral",
                            new Params { { "VOICE_REFERRAL_VERIFICATION_SOURCE", "Pos" }, { "VOICE_REFERRAL_TELEPHONE_NUMBER", "0800 000 0000" } });
                        if (referral.IsTrue("VOICE_REFERRAL_APPROVED"))
                            t.AuthCode = referral["AUTH_CODE"] ?? t.AuthCode;
                        else
                            declined = "VoiceReferralDeclined";
                        break;
                    case 3:
                        if (!flow.Wait("DeferredAuthorization", t.Reference, "ContinueDeferredAuthorization", new Params { { "PIN_BLOCK_PRESENT", "True" } })
                                .IsTrue("DEFERRED_AUTHORIZATION_APPROVED"))
                            declined = "DeferredAuthorizationDeclined";
                        break;
                    case 4:
                        t.SignatureRequired = true;
                        if (!flow.Wait("SignatureVerificationRequested", t.Reference, "ContinueSignatureVerification",
                                new Params { { "SIGNATURE_VERIFICATION_REQUIRED", "True" }, { "RECEIPT_DATA", Xml.Receipt(t, "MERCHANT COPY", "APPROVED") } })
                                .IsTrue("SIGNATURE_VERIFICATION_RESULT"))
                            declined = "SignatureVerificationFailed";
                        break;
                }

                lock (sync)
                {
                    t.State = declined == null ? "Approved" : "Declined";
                    t.AuthCode = declined == null ? t.AuthCode : null;
                    transactions[t.Reference] = t;
                    flow.Finished = true;
                }
                var finished = t.Result(declined == null ? "APPROVED" : "DECLINED");
                if (declined != null)
                    finished.Add("ERRORS", declined);
                finished.Add("RECEIPT_DATA", Xml.Receipt(t, "CUSTOMER COPY", declined == null ? "APPROVED" : "DECLINED"));
                flow.Client.SendEvent("TransactionFinished", finished);
            }
            catch (OperationCanceledException)
            {
                lock (sync)
                    flow.Finished = true;
                flow.Client.SendEvent("TransactionFinished", new Params
                {
                    { "REFERENCE", t.Reference }, { "ERRORS", "TransactionTerminated" }, { "TERMINATE_REASON", flow.TerminateReason }
                });
            }

            if (cardInserted)
            {
                flow.Client.SendEvent("TransactionUpdate", new Params { { "UPDATE", "CardRemovalRequested" } });
                Thread.Sleep(StepMs);
                cardInserted = false;
                flow.Client.SendEvent("CardNotification", new Params { { "NOTIFICATION", "Removed" } });
            }
            lock (sync)
                current = null;
        }

        private Params TerminateTransaction(Params p)
        {
            if (current == null || current.Finished || current.Transaction == null)
                return Error("TransactionNotInProgress");
            Console.WriteLine($"[{DeviceId}] {p["TERMINATE_DISPLAY_MESSAGE"] ?? "TRANSACTION CANCELLED"}");
            current.Terminate(p["TERMINATE_REASON"] ?? "Terminated");
            return new Params();
        }

        private Params UpdateTransactionParameters(Connection client, Params p)
        {
            if (current == null || current.Transaction == null || current.PastOnlineAuth)
                return Error("TransactionNotInProgress", "Only a transaction before its online authorisation can be updated");
            var t = current.Transaction;
            if (p.Has("AMOUNT"))
                t.Amount = int.Parse(p["AMOUNT"], NumberStyles.None, CultureInfo.InvariantCulture);
            if (p.Has("REFERENCE"))
                t.Reference = p["REFERENCE"];
            if (p.Any(q => q.Key == "BATCH_REFERENCE"))
                t.BatchReference = p["BATCH_REFERENCE"];
            Later(() => client.SendEvent("UpdateTransactionParametersFinished", new Params
            {
                { "REFERENCE", t.Reference }, { "AMOUNT", t.Amount.ToString() }, { "RESULT", "Success" }
            }));
            return new Params();
        }

        private bool Find(string reference, out Transaction transaction, out Params error)
        {
            transaction = null;
            error = string.IsNullOrEmpty(reference) ? Error("ReferenceMissing")
                : !transactions.TryGetValue(reference, out transaction) ? Error("ReferenceNotFound", reference) : null;
            return error == null;
        }

        private Params ConfirmTransaction(Params p)
        {
            if (!Find(p["REFERENCE"], out Transaction t, out Params error))
                return error;
            if (t.State != "Approved")
                return Error("InvalidTransactionState", $"The transaction is {t.State}");
            if (p.Has("AMOUNT"))
                t.Amount = int.Parse(p["AMOUNT"], NumberStyles.None, CultureInfo.InvariantCulture);
            if (p.Has("GRATUITY"))
                t.Gratuity = int.Parse(p["GRATUITY"], NumberStyles.None, CultureInfo.InvariantCulture);
            // CLOSE_TRANSACTION=false keeps it open for a later confirmation (end-of-day tipping).
            if (!"false".Equals(p["CLOSE_TRANSACTION"], StringComparison.OrdinalIgnoreCase))
                t.State = "Confirmed";
            var result = t.Result("APPROVED");
            result.Add("RECEIPT_DATA", Xml.Receipt(t, "MERCHANT COPY", "APPROVED"));
            return result;
        }

        private Params VoidTransaction(Params p)
        {
            if (!Find(p["REFERENCE"], out Transaction t, out Params error))
                return error;
            if (t.State != "Approved" && t.State != "Confirmed")
                return Error("InvalidTransactionState", $"The transaction is {t.State}");
            t.State = "Voided";
            t.VoidReason = p["VOID_REASON"];
            var result = t.Result("VOIDED");
            result.Add("RECEIPT_DATA", Xml.Receipt(t, "MERCHANT COPY", "VOIDED"));
            return result;
        }

        private Params LinkedRefundTransaction(Params p, string terminalId)
        {
            if (!Find(p["SALE_REFERENCE"], out Transaction sale, out Params error))
                return error;
            if (sale.State != "Confirmed")
                return Error("InvalidTransactionState", $"The sale is {sale.State}");
            if (!p.Has("REFERENCE"))
                return Error("ReferenceMissing");
            if (transactions.ContainsKey(p["REFERENCE"]))
                return Error("ReferenceAlreadyUsed");
            int amount = p.Has("AMOUNT") ? int.Parse(p["AMOUNT"], NumberStyles.None, CultureInfo.InvariantCulture) : sale.Total - sale.Refunded;
            if (amount <= 0 || amount > sale.Total - sale.Refunded)
                return Error("InvalidAmount", $"At most {sale.Total - sale.Refunded} can be refunded");

            sale.Refunded += amount;
            var refund = new Transaction
            {
                Reference = p["REFERENCE"], Type = "Refund", Amount = amount, TerminalId = terminalId, State = "Confirmed",
                Id = (++lastTransactionId).ToString("D8"), AuthCode = sale.AuthCode, AuthDateTime = DateTime.Now
            };
            transactions[refund.Reference] = refund;
            var result = refund.Result("APPROVED");
            result.Add("RECEIPT_DATA", Xml.Receipt(refund, "CUSTOMER COPY", "APPROVED"));
            return result;
        }

        private Params GetCardDetails(Connection client)
        {
            if (current != null)
                return Error("TransactionInProgress");
            current = new Flow(client, null);
            new Thread(() =>
            {
                if (!cardInserted)
                {
                    Thread.Sleep(StepMs);
                    cardInserted = true;
                    Notify(client, "Inserted", true);
                }
                Thread.Sleep(StepMs);
                client.SendEvent("CardDetails", new Params
                {
                    { "PAN_MASKED", Transaction.PanMasked }, { "CARD_SCHEME_ID", Transaction.CardScheme },
                    { "EXPIRY_DATE", Transaction.ExpiryDate }, { "CARD_HASH_COLLECTION", Xml.CardHashes(Transaction.Pan) }
                });
                lock (sync)
                    current = null;
            }) { IsBackground = true }.Start();
            return new Params();
        }

        /// <summary>A card notification outside a transaction goes out only when the client asked for them Always.</summary>
        private void Notify(Connection client, string notification, bool later)
        {
            if ("Always".Equals(cardNotificationEvents, StringComparison.OrdinalIgnoreCase))
            {
                if (later)
                    client.SendEvent("CardNotification", new Params { { "NOTIFICATION", notification } });
                else
                    Later(() => client.SendEvent("CardNotification", new Params { { "NOTIFICATION", notification } }));
            }
        }

        private Params PassThru(Connection client, string command, Params p)
        {
            var deviceId = p["PAYMENT_DEVICE_IDENTIFIER"] ?? DeviceId;
            if (deviceId != DeviceId)
                return Error("UnknownPaymentDevice", deviceId);
            if (command == "OpenPassThruSession")
            {
                if (current != null)
                    return Error("TransactionInProgress");
                passThruOpen = true;
                Later(() => client.SendEvent("OpenPassThruSessionResponse", new Params { { "PAYMENT_DEVICE_IDENTIFIER", DeviceId }, { "RESULT", "Success" } }));
                return new Params();
            }
            if (!passThruOpen)
                return Error("PassThruSessionNotOpen");
            if (command == "ClosePassThruSession")
            {
                passThruOpen = false;
                return new Params();
            }
            var data = p["DATA"] ?? "";
            if (data.Length == 0 || data.Length % 2 != 0 || !data.All(Uri.IsHexDigit))
                return Error("InvalidData", "DATA must be a hex string");
            // The stand-in device answers a pass-thru command by echoing its bytes.
            Later(() => client.SendEvent("SendPassThruCommandResponse", new Params { { "PAYMENT_DEVICE_IDENTIFIER", DeviceId }, { "DATA", data.ToUpperInvariant() } }));
            return new Params();
        }

        /// <summary>Sends an event after the response to the request that caused it.</summary>
        private static void Later(Action send) => Task.Delay(StepMs).ContinueWith(_ => send());

        /// <summary>A card transaction or card read in progress on the device.</summary>
        private class Flow
        {
            private readonly ManualResetEventSlim terminated = new ManualResetEventSlim();
            private TaskCompletionSource<Params> continuation;

            public Flow(Connection client, Transaction transaction)
            {
                Client = client;
                Transaction = transaction;
            }

            public Connection Client { get; }
            public Transaction Transaction { get; }
            public volatile bool PastOnlineAuth;
            public volatile bool Finished;
            public volatile string WaitingFor;
            public string TerminateReason;

            public void Step(string eventName, string key, string value)
            {
                if (terminated.Wait(StepMs))
                    throw new OperationCanceledException();
                Client.SendEvent(eventName, new Params { { key, value } });
            }

            /// <summary>Raises the event and waits for the request that continues the transaction; returns its parameters.</summary>
            public Params Wait(string eventName, string reference, string continueCommand, Params parameters = null)
            {
                if (terminated.Wait(StepMs))
                    throw new OperationCanceledException();
                continuation = new TaskCompletionSource<Params>();
                WaitingFor = continueCommand;
                var eventParameters = new Params { { "REFERENCE", reference } };
                eventParameters.AddRange(parameters ?? new Params());
                Client.SendEvent(eventName, eventParameters);
                if (terminated.IsSet || continuation.Task.Result == null)
                    throw new OperationCanceledException();
                return continuation.Task.Result;
            }

            public void Continue(Params parameters)
            {
                WaitingFor = null;
                continuation.TrySetResult(parameters);
            }

            public void Terminate(string reason)
            {
                TerminateReason = reason;
                terminated.Set();
                continuation?.TrySetResult(null);
            }
        }
    }
}
