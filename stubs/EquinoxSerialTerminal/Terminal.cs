// Stands in for an Equinox payment terminal on a serial line, with a cardholder's test card. The line is a pair of
// pseudo-terminals joined by socat (socat pty,rawer,link=/dev/ttyUSB9 pty,rawer,link=/tmp/equinox-terminal): the
// service opens one end as its COM port (Mono needs stubs/SerialDevice's ptyshim.so preloaded for that), the terminal
// the other. Frames, both ways: STX, 2-byte BCD length of what follows up to ETX, "6000000000", version, indicator,
// 2-character transaction code, 2-character response code, more-indicator, FS, then fields (2-character tag, 2-byte
// BCD length, value) separated by FS, then ETX and the XOR of all bytes from the length through ETX (LRC).
// A frame that breaks these rules gets NAK (0x15), and so does a transaction without what it needs: authOnly (10),
// preauth (16), sale (20), offlinesale (25) and refund (27) an amount (tag 40, minor units), preauthComplete (17) and
// void (26) a transactionId (47). Any other frame gets ACK (0x06), then the terminal's reply: the request's header with
// the response code ("00" approved, "ND" declined, "NA" a transaction this terminal doesn't run) and the fields
// authorizationCode (01, when approved), hostResponseText (02), transactionDate (03), transactionTime (04), pan (30),
// amount (40), transactionId (47), invoice (65, as asked), cardType (D4), posEntryMode (EK) and, for an approved
// payment above 50.00, the customer's signature (DS, as captured: raw bytes). An amount ending in 01 is declined; a
// void must name an approved sale, a preauthComplete an approved preauth, each once. commTest (D0) is answered with
// operationalStatus (OS) 0. CommTest() sends the terminal's own commTest to the ECR and returns the ECR's answer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace EquinoxSerialTerminal
{
    public class Terminal : IDisposable
    {
        public const string MaskedPan = "************0119";
        public static readonly byte[] Signature = { 0x00, 0x0A, 0x14, 0x1C, 0x03, 0x28, 0x32, 0x15 };
        private const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15, FS = 0x1C;
        private const int StepMs = 200;

        private readonly FileStream input, output;
        private readonly Dictionary<string, string> approved = new Dictionary<string, string>();
        private readonly BlockingCollection<Frame> commTestAnswers = new BlockingCollection<Frame>();
        private Thread reader;
        private volatile bool awaitingCommTest;
        private int lastId;

        /// <param name="path">The terminal's end of the line.</param>
        public Terminal(string path)
        {
            // Reads and writes on streams of their own, so a write never touches what a read has buffered.
            input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        }

        public void Start()
        {
            reader = new Thread(Serve) { IsBackground = true, Name = "EquinoxSerialTerminal" };
            reader.Start();
        }

        /// <summary>Answers the ECR's frames until the line closes.</summary>
        public void Serve()
        {
            try
            {
                int first;
                while ((first = input.ReadByte()) != -1)
                {
                    if (first != STX)
                        continue; // ACK or NAK of the ECR, or noise between frames.
                    byte[] length = Read(2);
                    int count = Bcd(length);
                    Frame frame = count < 0 ? null : Parse(new[] { STX }.Concat(length).Concat(Read(count + 2)).ToArray());
                    if (frame != null && awaitingCommTest && frame.TranCode == "D0")
                    {
                        Write(ACK);
                        commTestAnswers.Add(frame);
                        continue;
                    }
                    Frame reply = frame == null ? null : Answer(frame);
                    if (reply == null)
                    {
                        Write(NAK);
                        continue;
                    }
                    Write(ACK);
                    Thread.Sleep(StepMs);
                    Write(Build(reply));
                }
            }
            catch (IOException)
            {
                // The line was hung up.
            }
        }

        /// <summary>Sends the terminal's commTest; the ECR's answer as text fields by tag, or null without one.</summary>
        public Dictionary<string, string> CommTest()
        {
            awaitingCommTest = true;
            Write(Build(new Frame { Version = (byte)'1', Indicator = (byte)'0', TranCode = "D0", RespCode = "00" }));
            Frame answer;
            bool answered = commTestAnswers.TryTake(out answer, 5000);
            awaitingCommTest = false;
            return answered ? answer.Fields.ToDictionary(f => f.Key, f => Encoding.ASCII.GetString(f.Value)) : null;
        }

        private Frame Answer(Frame request)
        {
            string amount = Text(request, "40"), original = Text(request, "47");
            long value = 0;
            bool ok;
            switch (request.TranCode)
            {
                case "10":
                case "16":
                case "20":
                case "25":
                case "27":
                    if (!long.TryParse(amount, out value) || value <= 0)
                        return null;
                    ok = !amount.EndsWith("01");
                    break;
                case "17":
                case "26":
                    if (original == null)
                        return null;
                    string kind;
                    lock (approved)
                        ok = approved.TryGetValue(original, out kind) && kind == (request.TranCode == "26" ? "20" : "16") && approved.Remove(original);
                    break;
                case "D0":
                    return Reply(request, "00", new List<KeyValuePair<string, byte[]>> { Field("OS", "0") });
                default:
                    return Reply(request, "NA", new List<KeyValuePair<string, byte[]>>());
            }
            int id = Interlocked.Increment(ref lastId);
            string transactionId = id.ToString("D6");
            if (ok && (request.TranCode == "20" || request.TranCode == "16"))
            {
                lock (approved)
                    approved[transactionId] = request.TranCode;
            }
            var fields = new List<KeyValuePair<string, byte[]>>();
            if (ok)
                fields.Add(Field("01", (100000 + id * 7919 % 900000).ToString()));
            fields.Add(Field("02", ok ? "APPROVED" : "DECLINED"));
            fields.Add(Field("03", DateTime.Now.ToString("yyMMdd")));
            fields.Add(Field("04", DateTime.Now.ToString("HHmmss")));
            fields.Add(Field("30", MaskedPan));
            if (amount != null)
                fields.Add(Field("40", amount));
            fields.Add(Field("47", transactionId));
            if (Text(request, "65") != null)
                fields.Add(Field("65", Text(request, "65")));
            fields.Add(Field("D4", "VISA"));
            fields.Add(Field("EK", "chip"));
            if (ok && value > 5000 && request.TranCode != "27")
                fields.Add(new KeyValuePair<string, byte[]>("DS", Signature));
            return Reply(request, ok ? "00" : "ND", fields);
        }

        private static Frame Reply(Frame request, string response, List<KeyValuePair<string, byte[]>> fields)
        {
            var reply = new Frame { Version = request.Version, Indicator = request.Indicator, TranCode = request.TranCode, RespCode = response };
            reply.Fields.AddRange(fields);
            return reply;
        }

        private static KeyValuePair<string, byte[]> Field(string tag, string value)
        {
            return new KeyValuePair<string, byte[]>(tag, Encoding.ASCII.GetBytes(value));
        }

        private static string Text(Frame frame, string tag)
        {
            return frame.Fields.Where(f => f.Key == tag).Select(f => Encoding.ASCII.GetString(f.Value)).FirstOrDefault();
        }

        /// <summary>The frame, or null when it breaks the framing rules.</summary>
        private static Frame Parse(byte[] raw)
        {
            int end = raw.Length - 2; // ETX
            if (raw.Length < 23 || raw[end] != ETX || Bcd(new[] { raw[1], raw[2] }) + 5 != raw.Length || Lrc(raw, end + 1) != raw[end + 1]
                || Encoding.ASCII.GetString(raw, 3, 10) != "6000000000" || raw[20] != FS)
                return null;
            var frame = new Frame
            {
                Version = raw[13], Indicator = raw[14], TranCode = Encoding.ASCII.GetString(raw, 15, 2), RespCode = Encoding.ASCII.GetString(raw, 17, 2)
            };
            for (int i = 21; i < end;)
            {
                int length = i + 4 <= end ? Bcd(new[] { raw[i + 2], raw[i + 3] }) : -1;
                if (length <= 0 || i + 4 + length > end)
                    return null;
                frame.Fields.Add(new KeyValuePair<string, byte[]>(Encoding.ASCII.GetString(raw, i, 2), raw.Skip(i + 4).Take(length).ToArray()));
                i += 4 + length;
                if (i < end && raw[i++] != FS)
                    return null;
            }
            return frame;
        }

        private static byte[] Build(Frame frame)
        {
            var body = new List<byte>(Encoding.ASCII.GetBytes("6000000000")) { frame.Version, frame.Indicator };
            body.AddRange(Encoding.ASCII.GetBytes(frame.TranCode + frame.RespCode + "0"));
            body.Add(FS);
            for (int i = 0; i < frame.Fields.Count; i++)
            {
                if (i > 0)
                    body.Add(FS);
                body.AddRange(Encoding.ASCII.GetBytes(frame.Fields[i].Key));
                body.AddRange(ToBcd(frame.Fields[i].Value.Length));
                body.AddRange(frame.Fields[i].Value);
            }
            var raw = new List<byte> { STX };
            raw.AddRange(ToBcd(body.Count));
            raw.AddRange(body);
            raw.Add(ETX);
            raw.Add(Lrc(raw.ToArray(), raw.Count));
            return raw.ToArray();
        }

        /// <summary>XOR of the bytes after STX up to (not including) index end.</summary>
        private static byte Lrc(byte[] raw, int end)
        {
            byte lrc = 0;
            for (int i = 1; i < end; i++)
                lrc ^= raw[i];
            return lrc;
        }

        private static byte[] ToBcd(int value)
        {
            return new[] { (byte)(value / 1000 % 10 << 4 | value / 100 % 10), (byte)(value / 10 % 10 << 4 | value % 10) };
        }

        /// <summary>The number 2 BCD bytes hold; -1 when they aren't BCD.</summary>
        private static int Bcd(byte[] bytes)
        {
            int value = 0;
            foreach (byte b in bytes)
            {
                if (b >> 4 > 9 || (b & 0x0F) > 9)
                    return -1;
                value = value * 100 + (b >> 4) * 10 + (b & 0x0F);
            }
            return value;
        }

        private byte[] Read(int count)
        {
            var bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int b = input.ReadByte();
                if (b == -1)
                    throw new IOException("The line was hung up.");
                bytes[i] = (byte)b;
            }
            return bytes;
        }

        private void Write(params byte[] bytes)
        {
            lock (output)
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }

        /// <summary>Stops once the line is hung up (socat ended); the streams close then.</summary>
        public void Dispose()
        {
            reader?.Join(5000);
            input.Dispose();
            output.Dispose();
        }

        private class Frame
        {
            public byte Version, Indicator;
            public string TranCode, RespCode;
            public readonly List<KeyValuePair<string, byte[]>> Fields = new List<KeyValuePair<string, byte[]>>();
        }
    }
}
