/*
 * Console entry point: it loads client.config.xml from the running assembly's directory, checks
 * which credentials are set, fills in defaults for address, port and receipt saving, then builds a
 * Client from these values and the parser and runs it. If loading fails, the error goes to
 * standard error and Main returns 1 at once. Credential and port errors are printed, wait for
 * Enter, and then also return 1. Main returns 0 only after Client.Run returns.
 */
using System;
using System.IO;
using System.Reflection;

namespace Zaltavex.ChipDna.Client
{
    internal class ClientApp
    {
        private const int ErrorExit = 1;
        private const int SuccessExit = 0;

        private const string ConfigFilename = "client.config.xml";

        private const int DefaultPort = 1869;
        private const string DefaultIpAddress = "127.0.0.1";
        private const bool DefaultSaveReceipt = false;

        /// <summary>
        /// These labels are used only in the parameter summary printed before the client starts.
        /// </summary>
        private const string Address = "IP Address or Host Name";
        private const string TerminalId = "Terminal ID";
        private const string PosId = "POS ID";

        private const string Port = "Port";
        private const string SaveReceipt = "Save Receipt";

        private const string ExitMessage = "\r\nPress a key to exit!\r\n";

        private static int Main()
        {
            Console.SetWindowSize(120, Console.WindowHeight);

            ConfigFileParser parser = null;

            try
            {
                // Any SystemException thrown while building the parser ends the run here, before
                // any setting is read, and without waiting for input.
                parser = new ConfigFileParser(GetAbsolutePath(ConfigFilename));
            }
            catch (SystemException e)
            {
                Console.Error.WriteLine("Failed to load configuration file (" + e.Message + ")");
                return ErrorExit;
            }

            string terminalId = parser.TerminalId;
            string apiKey = parser.ApiKey;
            string posId = parser.PosId;
            string address = parser.ConnectAddress;
            string port = parser.ConnectionPort;
            bool? saveReceipt = parser.SaveReceipt;
            string sslHostName = parser.SslHostName;

            // Accepted credentials are a Terminal ID alone or a POS ID with an API key. The checks
            // below reject having none of them, a POS ID without a key, and a Terminal ID together
            // with either of the others.
            if (string.IsNullOrEmpty(terminalId) && string.IsNullOrEmpty(posId) && string.IsNullOrEmpty(apiKey))
            {
                PrintPause("Config file does not contain valid credentials");
                return ErrorExit;
            }

            if (!string.IsNullOrEmpty(posId) && string.IsNullOrEmpty(apiKey))
            {
                PrintPause("No API Key has been passed to the client.");
                return ErrorExit;
            }

            if (!string.IsNullOrEmpty(terminalId) && !string.IsNullOrEmpty(posId))
            {
                PrintPause("Both Terminal ID and Pos ID passed to client");
                return ErrorExit;
            }

            if (!string.IsNullOrEmpty(terminalId) && !string.IsNullOrEmpty(apiKey))
            {
                PrintPause("Both Terminal ID and API Key passed to client");
                return ErrorExit;
            }

            // Check if args contain a server address
            if (string.IsNullOrEmpty(address))
            {
                Console.WriteLine("No server address argument passed in (default is {0}).", DefaultIpAddress);
                address = DefaultIpAddress;
            }

            // Check if args contain a server port
            int iPort;
            if (string.IsNullOrEmpty(port))
            {
                Console.WriteLine("No Port argument passed in (default is {0}).", DefaultPort);
                iPort = DefaultPort;
            }
            else
            {
                try
                {
                    // int.Parse throws FormatException for text like "abc" and OverflowException
                    // for values beyond Int32, and the handler below catches both.
                    iPort = int.Parse(port);
                }
                catch (Exception)
                {
                    PrintPause(string.Format("Unable to parse port input {0}", port));
                    return ErrorExit;
                }
            }

            if (string.IsNullOrEmpty(sslHostName))
            {
                Console.WriteLine("No ssl host argument passed in (SSL not being used).");
            }

            // Check if args contain a Save Receipt setting
            if (saveReceipt == null)
            {
                Console.WriteLine("No save_receipt argument passed in (default is false).");
                // From here the value is never null, which is what lets the (bool) cast succeed
                // when the Client is created.
                saveReceipt = DefaultSaveReceipt;
            }

            // The Terminal ID is passed on if it is set, otherwise the POS ID. When both are empty
            // (only an API key configured), the id stays null, is labelled POS ID and is printed
            // as 'null'.
            string deviceIdString = terminalId;
            string deviceIdName = TerminalId;
            if (string.IsNullOrEmpty(deviceIdString) && !string.IsNullOrEmpty(posId))
            {
                deviceIdString = posId;
                deviceIdName = PosId;
            }
            else if (string.IsNullOrEmpty(deviceIdString))
            {
                deviceIdName = PosId;
            }

            // Snippet which outputs the parameters being used prior to running
            Console.WriteLine("Parameters: {0} = '{1}', {2} = '{3}', {4} = '{5}', {6} = '{7}'\r\n",
                deviceIdName, deviceIdString ?? "null", Address, address, Port, iPort, SaveReceipt, saveReceipt);

            // The parser itself is passed along, so settings not copied out above stay available
            // to Client through it.
            var client = new Client(deviceIdString, address, iPort, sslHostName, (bool)saveReceipt, parser);
            client.Run();

            return SuccessExit;
        }

        private static void PrintPause(string msg)
        {
            // ReadLine waits for Enter, which keeps the message on screen until Main returns its
            // error code.
            Console.WriteLine("{0}{1}", msg, ExitMessage);
            Console.In.ReadLine();
        }
        private static String GetAbsolutePath(String fileName)
        {
            var myPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // If the assembly location has no directory part, an empty string is returned instead
            // of a combined path.
            return myPath == null ? "" : Path.Combine(myPath, fileName);
        }
    }
}
