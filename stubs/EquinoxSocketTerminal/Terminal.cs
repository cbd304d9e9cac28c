// Stands in for an Equinox payment terminal on its socket link, with a cardholder's test card. The terminal is the TCP
// client: it connects to the service's socket server (config.xml SocketServerIP:SocketServerPort) and connects again
// whenever the link is closed or can't be made. Each message is one JSON object
// {"header":{"version","indicator","transaction","response"},"data":{..}}.
// To an illegal request the terminal answers NAK (0x15): not a JSON object, no header, a transaction it doesn't run
// (it runs sale, preauth, refund, void, preauthComplete), no positive whole amount for sale, preauth or refund, no
// transactionId for void or preauthComplete. To any other it answers ACK (0x06), then the reply: the request's header
// with "response" set ("00" approved, "ND" declined) and the request's data with the outcome added (transactionId,
// authorizationCode, hostResponseText, transactionDate, transactionTime, pan, cardType, posEntryMode, terminalNumber).
// Approved unless the amount ends in 01 (the issuer declines); a void must name an approved sale, a preauthComplete an
// approved preauth, each once, by its transactionId.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EquinoxSocketTerminal
{
    public class Terminal : IDisposable
    {
        public const string MaskedPan = "************1119";
        public const string TerminalNumber = "EQX00001";
        private const byte ACK = 0x06, NAK = 0x15;
        private const int StepMs = 200;

        private readonly Dictionary<string, string> approved = new Dictionary<string, string>();
        private int lastId;
        private volatile bool stopped;
        private TcpClient client;

        public Terminal(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public int Port { get; }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "EquinoxSocketTerminal" }.Start();
        }

        private void Run()
        {
            while (!stopped)
            {
                try
                {
                    using (var connection = new TcpClient())
                    {
                        connection.Connect(Host, Port);
                        connection.NoDelay = true;
                        client = connection;
                        Console.WriteLine("Connected to " + Host + ":" + Port);
                        Serve(connection.GetStream());
                    }
                }
                catch (Exception e) when (e is SocketException || e is IOException || e is ObjectDisposedException)
                {
                    // Not listening yet, or the link went down.
                }
                if (!stopped)
                    Thread.Sleep(StepMs);
            }
        }

        private void Serve(NetworkStream stream)
        {
            var buffer = new byte[10240];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                string request = Encoding.UTF8.GetString(buffer, 0, read);
                Console.WriteLine("<- " + request);
                JObject reply = Answer(request);
                if (reply == null)
                {
                    stream.WriteByte(NAK);
                    continue;
                }
                stream.WriteByte(ACK);
                Thread.Sleep(StepMs);
                string text = reply.ToString(Formatting.None);
                Console.WriteLine("-> " + text);
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>The reply to a request, or null when it is illegal.</summary>
        private JObject Answer(string request)
        {
            JObject message;
            try
            {
                message = JObject.Parse(request);
            }
            catch (JsonException)
            {
                return null;
            }
            var header = message["header"] as JObject;
            var data = (message["data"] as JObject ?? new JObject()).DeepClone() as JObject;
            string transaction = (string)header?["transaction"];
            string amount = (string)data["amount"], original = (string)data["transactionId"];
            long value;
            bool ok;
            switch (transaction)
            {
                case "sale":
                case "preauth":
                case "refund":
                    if (!long.TryParse(amount, out value) || value <= 0)
                        return null;
                    ok = !amount.EndsWith("01");
                    break;
                case "void":
                case "preauthComplete":
                    if (original == null)
                        return null;
                    string kind;
                    lock (approved)
                        ok = approved.TryGetValue(original, out kind) && kind == (transaction == "void" ? "sale" : "preauth") && approved.Remove(original);
                    break;
                default:
                    return null;
            }
            int id = Interlocked.Increment(ref lastId);
            string transactionId = id.ToString("D6");
            if (ok && (transaction == "sale" || transaction == "preauth"))
            {
                lock (approved)
                    approved[transactionId] = transaction;
            }
            data["transactionId"] = transactionId;
            data["authorizationCode"] = ok ? (100000 + id * 7919 % 900000).ToString() : "";
            data["hostResponseText"] = ok ? "APPROVED" : "DECLINED";
            data["transactionDate"] = DateTime.Now.ToString("yyMMdd");
            data["transactionTime"] = DateTime.Now.ToString("HHmmss");
            data["pan"] = MaskedPan;
            data["cardType"] = "VISA";
            data["posEntryMode"] = "chip";
            data["terminalNumber"] = TerminalNumber;
            var replyHeader = (JObject)header.DeepClone();
            replyHeader["response"] = ok ? "00" : "ND";
            return new JObject { ["header"] = replyHeader, ["data"] = data };
        }

        public void Dispose()
        {
            stopped = true;
            client?.Close();
        }
    }
}
