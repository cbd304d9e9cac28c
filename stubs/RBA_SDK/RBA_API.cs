// Stands in for the vendor's RBA SDK entry point (RBA_SDK.RBA_API), which is not served. It keeps
// the parameter and tag tables of each message and hands every message to the in-process
// Ingenico terminal stand-in (IngenicoTerminal), which answers it and raises unsolicited messages
// through pinpadHandler.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RBA_SDK
{
    public static class RBA_API
    {
        public static LogHandler logHandler;
        public static PinPadMessageHandler pinpadHandler;

        private static readonly object sync = new object();
        private static readonly Dictionary<PARAMETER_ID, string> parameters = new Dictionary<PARAMETER_ID, string>();
        private static readonly Dictionary<MESSAGE_ID, Queue<KeyValuePair<int, byte[]>>> tags = new Dictionary<MESSAGE_ID, Queue<KeyValuePair<int, byte[]>>>();
        private static bool initialized;
        private static LOG_LEVEL logLevel;
        private static SETTINGS_COMM_TIMEOUTS timeouts;

        public static ERROR_ID Initialize()
        {
            initialized = true;
            return ERROR_ID.SUCCESS;
        }

        public static ERROR_ID Shutdown()
        {
            IngenicoTerminal.Disconnect();
            initialized = false;
            return ERROR_ID.SUCCESS;
        }

        public static ERROR_ID Connect(SETTINGS_COMMUNICATION settings)
        {
            if (!initialized)
            {
                return ERROR_ID.RESULT_ERROR;
            }
            return IngenicoTerminal.Connect(settings.rs232_config.ComPort);
        }

        public static ERROR_ID Disconnect()
        {
            return IngenicoTerminal.Disconnect();
        }

        public static string GetVersion()
        {
            return typeof(RBA_API).Assembly.GetName().Version.ToString();
        }

        public static void SetDefaultLogLevel(LOG_LEVEL level)
        {
            logLevel = level;
        }

        public static void SetCommTimeouts(SETTINGS_COMM_TIMEOUTS commTimeouts)
        {
            timeouts = commTimeouts;
        }

        /// <summary>Sends a raw message, e.g. a form request; the terminal shows its text.</summary>
        public static ERROR_ID SendCustomMessage(string message, bool waitForResponse)
        {
            return IngenicoTerminal.Show(message);
        }

        public static ERROR_ID SetParam(PARAMETER_ID id, string value)
        {
            lock (sync)
            {
                parameters[id] = value;
            }
            return ERROR_ID.SUCCESS;
        }

        /// <summary>An id never set reads as "".</summary>
        public static string GetParam(PARAMETER_ID id)
        {
            lock (sync)
            {
                string value;
                return parameters.TryGetValue(id, out value) ? value : "";
            }
        }

        /// <summary>NONE clears every parameter and tag; any other id clears that parameter.</summary>
        public static void ResetParam(PARAMETER_ID id)
        {
            lock (sync)
            {
                if (id == PARAMETER_ID.NONE)
                {
                    parameters.Clear();
                    tags.Clear();
                }
                else
                {
                    parameters.Remove(id);
                }
            }
        }

        /// <summary>Text values go as ASCII, e.g. tag 8A "00" is 30 30.</summary>
        public static ERROR_ID AddTagParam(MESSAGE_ID msgID, int tag, string value)
        {
            return AddTagParam(msgID, tag, Encoding.ASCII.GetBytes(value));
        }

        public static ERROR_ID AddTagParam(MESSAGE_ID msgID, int tag, byte[] value)
        {
            lock (sync)
            {
                Queue<KeyValuePair<int, byte[]>> queue;
                if (!tags.TryGetValue(msgID, out queue))
                {
                    tags[msgID] = queue = new Queue<KeyValuePair<int, byte[]>>();
                }
                queue.Enqueue(new KeyValuePair<int, byte[]>(tag, value));
            }
            return ERROR_ID.SUCCESS;
        }

        /// <summary>The length of the next tag's value, or 0 when the message has no tag left.</summary>
        public static int GetTagParamLen(MESSAGE_ID msgID)
        {
            lock (sync)
            {
                Queue<KeyValuePair<int, byte[]>> queue;
                return tags.TryGetValue(msgID, out queue) && queue.Count > 0 ? queue.Peek().Value.Length : 0;
            }
        }

        /// <summary>Takes the next tag of the message: returns its id and gives its value.</summary>
        public static int GetTagParam(MESSAGE_ID msgID, out byte[] value)
        {
            lock (sync)
            {
                KeyValuePair<int, byte[]> tag = tags[msgID].Dequeue();
                value = tag.Value;
                return tag.Key;
            }
        }

        /// <summary>Sends the message with its parameters and tags; the terminal's answer fills the
        /// response parameters before this returns.</summary>
        public static ERROR_ID ProcessMessage(MESSAGE_ID msgID)
        {
            Log("ProcessMessage " + msgID);
            return IngenicoTerminal.Process(msgID);
        }

        /// <summary>Takes every tag queued for a message, in order.</summary>
        internal static List<KeyValuePair<int, byte[]>> TakeTags(MESSAGE_ID msgID)
        {
            lock (sync)
            {
                Queue<KeyValuePair<int, byte[]>> queue;
                List<KeyValuePair<int, byte[]>> list = tags.TryGetValue(msgID, out queue) ? queue.ToList() : new List<KeyValuePair<int, byte[]>>();
                tags.Remove(msgID);
                return list;
            }
        }

        internal static void Unsolicited(MESSAGE_ID msgID)
        {
            Log("Unsolicited " + msgID);
            PinPadMessageHandler handler = pinpadHandler;
            if (handler != null)
            {
                handler(msgID);
            }
        }

        private static void Log(string message)
        {
            LogHandler handler = logHandler;
            if (handler != null)
            {
                handler(message);
            }
        }
    }
}
