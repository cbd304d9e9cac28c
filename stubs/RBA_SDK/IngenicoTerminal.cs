// Stands in for the Ingenico terminal behind the RBA SDK: an in-process device on any serial port
// name. It answers each message the SDK sends from its own variables, configuration records and
// files, and when an amount is posted while it is online it plays a customer paying by chip card:
// the card goes in (message 9), is read (102), asks for authorisation with data computed from the
// amount (103), and after the host's answer (104) confirms (105) and comes out (9). Above the CVM
// limit the card asks for a signature, which the terminal captures on request (message 20).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RBA_SDK
{
    public static class IngenicoTerminal
    {
        /// <summary>Variables read with message 29: 255 the model; 1, 2, 4 and 7 the loaded payment
        /// gateway configuration (version, minimum SDK version, minimum RBA version, description);
        /// 700 onwards and 712 the blocks and block count of the last signature.</summary>
        public static readonly Dictionary<string, string> Variables = new Dictionary<string, string>
        {
            { "255", "iSC250" }, { "1", "3" }, { "2", "1.0" }, { "4", "1400" }, { "7", "PG CONFIG" }
        };

        /// <summary>The RBA application version reported by message 7.</summary>
        public static string RbaVersion = "1500";

        /// <summary>Configuration records "table/record", written by message 60 and read by 61: 91/1
        /// data encryption (00 none), 19/1 chip reader, 11/02 credit card record (character 25:
        /// signature capture), 21/1 PIN pad record (character 20: PIN bypass).</summary>
        public static readonly Dictionary<string, string> Configuration = new Dictionary<string, string>
        {
            { "91/1", "00" }, { "19/1", "1" }, { "11/02", "0000000000000000000000000100000" }, { "21/1", "000000000000000000000000" }
        };

        /// <summary>Files put with message 111, by target name.</summary>
        public static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        /// <summary>The customer's card, and the amount in cents above which it asks for a signature.</summary>
        public static string CardNumber = "4111111111111111", CardholderName = "CUSTOMER/TEST";
        public static long CvmLimit = 5000;

        /// <summary>Text of the last custom message shown.</summary>
        public static string Display = "";

        private const int StepMilliseconds = 100;
        private static readonly object gate = new object();
        private static string port;
        private static bool online, paying;
        private static int flow, atc;
        private static long amount;

        internal static ERROR_ID Connect(string comPort)
        {
            if (string.IsNullOrEmpty(comPort))
            {
                return ERROR_ID.RESULT_ERROR;
            }
            port = comPort;
            return ERROR_ID.SUCCESS;
        }

        internal static ERROR_ID Disconnect()
        {
            Abort();
            online = false;
            port = null;
            return ERROR_ID.SUCCESS;
        }

        internal static ERROR_ID Show(string text)
        {
            if (port == null)
            {
                return ERROR_ID.RESULT_ERROR;
            }
            Display = text;
            return ERROR_ID.SUCCESS;
        }

        internal static ERROR_ID Process(MESSAGE_ID msgID)
        {
            if (port == null)
            {
                return ERROR_ID.RESULT_ERROR;
            }
            switch (msgID)
            {
                case MESSAGE_ID.MESSAGE_0:
                    online = false;
                    break;
                case MESSAGE_ID.MESSAGE_1:
                    online = true;
                    Set(PARAMETER_ID.P1_RES_PLWID, Get(PARAMETER_ID.P1_REQ_PLWID));
                    Set(PARAMETER_ID.P1_RES_APPWID, Get(PARAMETER_ID.P1_REQ_APPWID));
                    break;
                case MESSAGE_ID.MESSAGE_7:
                    Set(PARAMETER_ID.P7_RES_INFO_RBA, RbaVersion);
                    break;
                case MESSAGE_ID.MESSAGE_10:
                case MESSAGE_ID.MESSAGE_109:
                    // A hard reset or a chip cancel ends the customer's payment.
                    Abort();
                    break;
                case MESSAGE_ID.MESSAGE_13:
                    PostAmount(long.Parse(Get(PARAMETER_ID.P13_REQ_AMOUNT)));
                    break;
                case MESSAGE_ID.MESSAGE_20:
                    if (new[] { "iSC250", "iSC350", "iSC480" }.Contains(Variables["255"]))
                    {
                        Start(CaptureSignature);
                    }
                    break;
                case MESSAGE_ID.MESSAGE_29:
                    string variableId = Get(PARAMETER_ID.P29_REQ_VARIABLE_ID), value;
                    bool found = Variables.TryGetValue(variableId, out value);
                    Set(PARAMETER_ID.P29_RES_VARIABLE_ID, variableId);
                    Set(PARAMETER_ID.P29_RES_STATUS, found ? "2" : "5");
                    Set(PARAMETER_ID.P29_RES_VARIABLE_DATA, found ? value : "");
                    break;
                case MESSAGE_ID.MESSAGE_60:
                    Configuration[Get(PARAMETER_ID.P60_CDT_BYTE_NBR) + "/" + Get(PARAMETER_ID.P60_CDT_BYTE_VAL)] = Get(PARAMETER_ID.P60_CDT_BYTE_MASK);
                    Set(PARAMETER_ID.P60_RES_STATUS, "2");
                    break;
                case MESSAGE_ID.MESSAGE_61:
                    string record;
                    Configuration.TryGetValue(Get(PARAMETER_ID.P61_CDT_BYTE_NBR) + "/" + Get(PARAMETER_ID.P61_CDT_BYTE_VAL), out record);
                    Set(PARAMETER_ID.P61_RES_BYTE_VAL, record ?? "");
                    break;
                case MESSAGE_ID.MESSAGE_104:
                    AuthorisationAnswered(RBA_API.TakeTags(MESSAGE_ID.MESSAGE_104));
                    break;
                case MESSAGE_ID.MESSAGE_111:
                    string source = Get(PARAMETER_ID.P62_REQ_PATH_SOURCE);
                    byte[] content = File.Exists(source) ? File.ReadAllBytes(source) : null;
                    if (content != null)
                    {
                        Files[Get(PARAMETER_ID.P62_REQ_PATH_TARGET)] = content;
                    }
                    Set(PARAMETER_ID.P62_RES_STATUS, content != null ? "0" : "1");
                    Set(PARAMETER_ID.P62_RES_FILE_LENGTH, content != null ? content.Length.ToString() : "0");
                    break;
            }
            return ERROR_ID.SUCCESS;
        }

        /// <summary>An amount posted during a payment replaces its amount; otherwise the customer
        /// starts paying.</summary>
        private static void PostAmount(long cents)
        {
            lock (gate)
            {
                amount = cents;
                if (paying || !online)
                {
                    return;
                }
                paying = true;
            }
            Start(id => Step(id, MESSAGE_ID.MESSAGE_9, CardInserted)
                && Step(id, MESSAGE_ID.MESSAGE_102, CardRead)
                && Step(id, MESSAGE_ID.MESSAGE_103, AuthorisationRequest));
        }

        private static void AuthorisationAnswered(List<KeyValuePair<int, byte[]>> answer)
        {
            byte[] responseCode = answer.Where(t => t.Key == 0x8A).Select(t => t.Value).LastOrDefault() ?? Encoding.ASCII.GetBytes("05");
            bool approved = Encoding.ASCII.GetString(responseCode) == "00";
            Start(id => Step(id, MESSAGE_ID.MESSAGE_105, () =>
                {
                    // 1003 is the card's verdict: 'A' approved, 'D' declined.
                    AddTag(MESSAGE_ID.MESSAGE_105, 0x1003, approved ? "41" : "44");
                    AddTag(MESSAGE_ID.MESSAGE_105, 0x8A, Hex(responseCode));
                    AddTag(MESSAGE_ID.MESSAGE_105, 0x9F27, approved ? "40" : "00");
                    AddTag(MESSAGE_ID.MESSAGE_105, 0x9F26, Cryptogram("TC"));
                    AddTag(MESSAGE_ID.MESSAGE_105, 0x95, "0000000000");
                    AddTag(MESSAGE_ID.MESSAGE_105, 0x9F36, atc.ToString("X4"));
                })
                && Step(id, MESSAGE_ID.MESSAGE_9, CardRemoved));
        }

        private static void CardInserted()
        {
            Set(PARAMETER_ID.P9_RES_ACTIVATION_STATUS, "02");
            Set(PARAMETER_ID.P9_RES_CARD_READER_STATUS, "I");
        }

        private static void CardRemoved()
        {
            lock (gate)
            {
                paying = false;
            }
            Set(PARAMETER_ID.P9_RES_CARD_READER_STATUS, "R");
        }

        private static void CardRead()
        {
            string expiry = DateTime.Today.AddYears(3).ToString("yyMM");
            AddTag(MESSAGE_ID.MESSAGE_102, 0x5A, Even(CardNumber));
            AddTag(MESSAGE_ID.MESSAGE_102, 0x57, Even(CardNumber + "d" + expiry + "201" + "0000000000"));
            AddTag(MESSAGE_ID.MESSAGE_102, 0x5F24, expiry + DateTime.DaysInMonth(2000 + int.Parse(expiry.Substring(0, 2)), int.Parse(expiry.Substring(2))));
            AddTag(MESSAGE_ID.MESSAGE_102, 0x5F20, Hex(Encoding.ASCII.GetBytes(CardholderName)));
        }

        private static void AuthorisationRequest()
        {
            atc++;
            AddTag(MESSAGE_ID.MESSAGE_103, 0x9F02, amount.ToString("D12"));
            AddTag(MESSAGE_ID.MESSAGE_103, 0x5F2A, "0840");
            AddTag(MESSAGE_ID.MESSAGE_103, 0x9A, DateTime.Today.ToString("yyMMdd"));
            AddTag(MESSAGE_ID.MESSAGE_103, 0x9C, "00");
            AddTag(MESSAGE_ID.MESSAGE_103, 0x9F36, atc.ToString("X4"));
            AddTag(MESSAGE_ID.MESSAGE_103, 0x95, "0000000000");
            AddTag(MESSAGE_ID.MESSAGE_103, 0x9F27, "80");
            AddTag(MESSAGE_ID.MESSAGE_103, 0x9F26, Cryptogram("ARQC"));
            // No CVM up to the limit (1F), a paper signature above it (1E).
            AddTag(MESSAGE_ID.MESSAGE_103, 0x9F34, amount > CvmLimit ? "1E0300" : "1F0302");
        }

        /// <summary>The customer signs a wave across the pad; the points go into variables 700
        /// onwards, three characters a point (see ConvertSignature in 023), 60 characters a block.</summary>
        private static void CaptureSignature(int id)
        {
            StringBuilder points = new StringBuilder();
            for (int x = 20; x < 480; x += 12)
            {
                int y = 128 + (int)(80 * Math.Sin(x / 40.0));
                int v = (x << 9) | y;
                points.Append((char)(0x30 + (v >> 12 & 63))).Append((char)(0x30 + (v >> 6 & 63))).Append((char)(0x30 + (v & 63)));
            }
            string signature = points.ToString();
            Step(id, MESSAGE_ID.MESSAGE_20, () =>
            {
                int blocks = (signature.Length + 59) / 60;
                for (int i = 0; i < blocks; i++)
                {
                    Variables[(700 + i).ToString()] = signature.Substring(i * 60, Math.Min(60, signature.Length - i * 60));
                }
                Variables["712"] = blocks.ToString();
            });
        }

        private static string Cryptogram(string kind)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(kind + CardNumber + amount + atc));
                return Hex(hash.Take(8).ToArray());
            }
        }

        private static void Start(Action<int> steps)
        {
            int id = flow;
            new Thread(() => steps(id)) { IsBackground = true }.Start();
        }

        private static void Start(Func<int, bool> steps)
        {
            Start(id => { steps(id); });
        }

        /// <summary>After a pause, fills a message and raises it, unless a reset came meanwhile.</summary>
        private static bool Step(int id, MESSAGE_ID msgID, Action fill)
        {
            Thread.Sleep(StepMilliseconds);
            lock (gate)
            {
                if (id != flow)
                {
                    return false;
                }
                fill();
            }
            RBA_API.Unsolicited(msgID);
            return true;
        }

        private static void Abort()
        {
            lock (gate)
            {
                flow++;
                paying = false;
            }
        }

        private static string Even(string digits)
        {
            return digits.Length % 2 == 0 ? digits : digits + "f";
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        private static void AddTag(MESSAGE_ID msgID, int tag, string hex)
        {
            byte[] value = new byte[hex.Length / 2];
            for (int i = 0; i < value.Length; i++)
            {
                value[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            RBA_API.AddTagParam(msgID, tag, value);
        }

        private static void Set(PARAMETER_ID id, string value)
        {
            RBA_API.SetParam(id, value);
        }

        private static string Get(PARAMETER_ID id)
        {
            return RBA_API.GetParam(id);
        }
    }
}
