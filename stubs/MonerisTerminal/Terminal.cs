// Stands in for a Moneris ECR payment terminal on TCP, with a cardholder's test card, as the ECR (the terminal
// integration service's Moneris client) talks to it. One request per message: a 2-character transaction code, then
// fields, each 0x1C, a 3-digit tag and the ASCII value.
//   Codes: 00 purchase, 01 pre-authorisation, 02 advice, 03 refund, 05 purchase correction, 06 refund correction,
//   20 batch close, 60 balance inquiry. Tags: 001 amount (minor units), 002 tender, 003 clerk ID, 004 invoice,
//   005 authorisation code, 006 ERNEX reference, 007 close option, 008 UPAY, 009 DCC flag, 112 sequence number.
// The terminal answers NAK (0x15) to a request it can't run (unknown code, a field without a 3-digit tag, no amount,
// an advice or correction without authorisation code). Otherwise it answers ACK (0x06), sends a heartbeat (0x11)
// while the card is read, then the reply: 2-digit status, '0', then fields in the same layout with the reply tags
// 100 type, 102 date, 103 time, 104 amount, 109 total, 110 invoice, 111 reference, 112 sequence, 114 clerk, 300 tender,
// 301 card brand, 302 PAN, 305 entry mode, 317 available balance, 400 authorisation code, 401 response code,
// 402 response text, 403 ISO code, 600 training, 601 terminal ID; a batch close has 500 batch number, 501 match flag,
// 504-512 purchase, refund and correction count, amount and match flag, and 900 the batch's records.
// Status 00: the transaction ran; the response code says approved (000) or declined (051, ISO 05).
// With receipt-first on, the terminal sends the receipt data first, with status 99 (merchant name and address in
// 602-604, and the transaction's fields), and the final reply when the ECR asks for it with "990".
// With segmented replies on, each reply goes out in two TCP segments 20 ms apart, as over a slow link.
// A purchase, pre-authorisation or advice is approved unless its amount ends in 01 (the issuer declines) or exceeds
// the card's available balance; a refund is approved unless its amount ends in 01. A correction must name an
// approved purchase or advice (05) or refund (06) of the open batch by amount and authorisation code; an advice
// completes the pre-authorisation with its authorisation code. A batch close reports the open batch and opens the next.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MonerisTerminal
{
    public class Terminal : IDisposable
    {
        public const string TerminalId = "66012345";
        public const string MaskedPan = "************4242";
        public const long CreditLimit = 500000;
        private const char FS = (char)0x1C;
        private const byte ACK = 0x06, NAK = 0x15, HEARTBEAT = 0x11;
        private const int StepMs = 200;

        private readonly TcpListener listener;
        private readonly bool receiptFirst;
        private readonly bool segmented;
        private readonly object sync = new object();
        private readonly List<Record> batch = new List<Record>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private int batchNumber = 1;
        private int sequence;
        private long available = CreditLimit;

        /// <param name="port">The port on 127.0.0.1; 0 takes a free one (see Port).</param>
        public Terminal(int port, bool receiptFirst = false, bool segmented = false)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.receiptFirst = receiptFirst;
            this.segmented = segmented;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "MonerisTerminal accept" }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "MonerisTerminal ECR" }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                var buffer = new byte[1024];
                byte[] final = null;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    string request = Encoding.ASCII.GetString(buffer, 0, read);
                    Console.WriteLine("<- " + request.Replace(FS, '|'));
                    if (request == "990" && final != null)
                    {
                        Send(stream, ACK);
                        Thread.Sleep(StepMs);
                        SendReply(stream, final);
                        final = null;
                        continue;
                    }
                    Fields reply;
                    lock (sync)
                        reply = Run(request);
                    if (reply == null)
                    {
                        Send(stream, NAK);
                        continue;
                    }
                    Send(stream, ACK);
                    Thread.Sleep(StepMs);
                    Send(stream, HEARTBEAT);
                    Thread.Sleep(StepMs);
                    final = Frame("00", reply);
                    if (receiptFirst)
                    {
                        var receipt = new Fields { { "602", "STAND-IN MERCHANT" }, { "603", "1 MAIN STREET" }, { "604", "TORONTO ON" } };
                        receipt.AddRange(reply);
                        SendReply(stream, Frame("99", receipt));
                    }
                    else
                    {
                        SendReply(stream, final);
                        final = null;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The ECR went away.
            }
            client.Close();
            lock (clients)
                clients.Remove(client);
        }

        /// <summary>The reply fields of a request, or null when the terminal can't run it.</summary>
        private Fields Run(string request)
        {
            string[] parts = request.Split(FS);
            var fields = new Dictionary<string, string>();
            foreach (string part in parts.Skip(1))
            {
                if (part.Length < 3 || !part.Take(3).All(char.IsDigit))
                    return null;
                fields[part.Substring(0, 3)] = part.Substring(3);
            }
            switch (parts[0])
            {
                case "00":
                case "01":
                case "02":
                case "03":
                case "05":
                case "06":
                    return Transaction(parts[0], fields);
                case "20":
                    return Close(fields);
                case "60":
                    return new Fields
                    {
                        { "100", "60" }, { "102", DateTime.Now.ToString("yyMMdd") }, { "103", DateTime.Now.ToString("HHmmss") },
                        { "300", Get(fields, "002") }, { "301", "VISA" }, { "302", MaskedPan }, { "317", available.ToString() },
                        { "401", "000" }, { "402", "APPROVED" }, { "403", "00" }, { "600", "0" }, { "601", TerminalId }
                    };
                default:
                    return null;
            }
        }

        private Fields Transaction(string code, Dictionary<string, string> fields)
        {
            string amount = Get(fields, "001"), authCode = Get(fields, "005");
            long value;
            bool correction = code == "05" || code == "06";
            if (!long.TryParse(amount, out value) || value <= 0 || ((code == "02" || correction) && authCode == ""))
                return null;
            sequence++;
            var record = new Record { Code = code, Amount = value, Reference = TerminalId + batchNumber.ToString("D3") + sequence.ToString("D3") };
            bool approved;
            if (correction)
            {
                Record original = batch.FirstOrDefault(r => !r.Corrected && r.Amount == value && r.AuthCode == authCode
                    && (code == "05" ? r.Code == "00" || r.Code == "02" : r.Code == "03"));
                approved = original != null;
                if (approved)
                {
                    original.Corrected = true;
                    available += code == "05" ? value : -value;
                    record.AuthCode = authCode;
                }
            }
            else
            {
                bool debit = code != "03";
                approved = !amount.EndsWith("01") && (!debit || value <= available);
                if (approved)
                {
                    Record preauth = code == "02" ? batch.FirstOrDefault(r => r.Code == "01" && !r.Corrected && r.AuthCode == authCode) : null;
                    if (preauth != null)
                    {
                        preauth.Corrected = true;
                        available += preauth.Amount;
                    }
                    available += debit ? -value : value;
                    record.AuthCode = code == "02" ? authCode : (100000 + sequence * 7919 % 900000).ToString();
                }
            }
            if (approved)
                batch.Add(record);
            return new Fields
            {
                { "100", code }, { "102", DateTime.Now.ToString("yyMMdd") }, { "103", DateTime.Now.ToString("HHmmss") },
                { "104", amount }, { "109", amount }, { "110", Get(fields, "004") }, { "111", record.Reference },
                { "112", sequence.ToString("D3") }, { "114", Get(fields, "003") }, { "300", Get(fields, "002") }, { "301", "VISA" },
                { "302", MaskedPan }, { "305", "C" }, { "400", record.AuthCode }, { "401", approved ? "000" : "051" },
                { "402", approved ? "APPROVED" : "DECLINED" }, { "403", approved ? "00" : "05" }, { "600", "0" }, { "601", TerminalId }
            };
        }

        private Fields Close(Dictionary<string, string> fields)
        {
            Record[] purchases = batch.Where(r => r.Code == "00" || r.Code == "02").ToArray();
            Record[] refunds = batch.Where(r => r.Code == "03").ToArray();
            Record[] corrections = batch.Where(r => r.Code == "05" || r.Code == "06").ToArray();
            var records = new StringBuilder("BATCH " + batchNumber.ToString("D3") + ";");
            foreach (Record r in batch.Where(r => r.Code != "01"))
                records.Append($"{r.Code},{r.Amount},{r.Reference},{r.AuthCode};");
            var reply = new Fields
            {
                { "100", "20" }, { "102", DateTime.Now.ToString("yyMMdd") }, { "103", DateTime.Now.ToString("HHmmss") },
                { "114", Get(fields, "003") }, { "500", batchNumber.ToString("D3") }, { "501", "1" }, { "601", TerminalId },
                { "504", purchases.Length.ToString() }, { "505", purchases.Sum(r => r.Amount).ToString() }, { "506", "1" },
                { "507", refunds.Length.ToString() }, { "508", refunds.Sum(r => r.Amount).ToString() }, { "509", "1" },
                { "510", corrections.Length.ToString() }, { "511", corrections.Sum(r => r.Amount).ToString() }, { "512", "1" },
                { "900", records.ToString() }
            };
            batch.Clear();
            batchNumber++;
            return reply;
        }

        private static string Get(Dictionary<string, string> fields, string tag)
        {
            string value;
            return fields.TryGetValue(tag, out value) ? value : "";
        }

        private static byte[] Frame(string status, Fields fields)
        {
            var frame = new StringBuilder(status + "0");
            foreach (KeyValuePair<string, string> field in fields)
                frame.Append(FS).Append(field.Key).Append(field.Value);
            Console.WriteLine("-> " + frame.ToString().Replace(FS, '|'));
            return Encoding.ASCII.GetBytes(frame.ToString());
        }

        private static void Send(NetworkStream stream, params byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        private void SendReply(NetworkStream stream, byte[] reply)
        {
            int first = segmented ? reply.Length / 2 : reply.Length;
            stream.Write(reply, 0, first);
            if (first == reply.Length)
                return;
            Thread.Sleep(20);
            stream.Write(reply, first, reply.Length - first);
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                clients.ForEach(c => c.Close());
        }

        private class Record
        {
            public string Code, Reference, AuthCode;
            public long Amount;
            public bool Corrected;
        }

        /// <summary>Reply fields in order; an empty value leaves its field out.</summary>
        private class Fields : List<KeyValuePair<string, string>>
        {
            public void Add(string tag, string value)
            {
                if (!string.IsNullOrEmpty(value))
                    Add(new KeyValuePair<string, string>(tag, value));
            }
        }
    }
}
