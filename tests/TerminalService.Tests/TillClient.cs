/*
 * Gives each test a till connected to a fresh till server. The constructor copies config.xml and
 * chipdna.config.xml into a new temp folder, points CTISFunctions' static paths at it, and starts
 * TillServer on a free loopback port. It then connects a WebSocket whose incoming messages are
 * parsed and queued. Send and Next take from that one queue in arrival order, so a test must take
 * every message the service pushes, replies and unprompted events alike, or later reads get them.
 * Dispose closes the socket, stops the server and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using CommSvr;
using Newtonsoft.Json.Linq;
using SYSANO;
using WebSocketSharp;
using Xunit;

namespace TerminalService.Tests
{
    /// <summary>
    /// A till connected to the service's till server, started as OnStart does on a free port of
    /// 127.0.0.1, with the service's config files copied to a folder of the test's own.
    /// </summary>
    internal sealed class TillClient : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ctis-" + Guid.NewGuid().ToString("N"));
        private readonly BlockingCollection<JObject> messages = new BlockingCollection<JObject>();
        private readonly WebSocket socket;

        public TillClient()
        {
            Directory.CreateDirectory(folder);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "config.xml"), Path.Combine(folder, "config.xml"));
            File.Copy(Path.Combine(bin, "chipdna.config.xml"), Path.Combine(folder, "chipdna.config.xml"));
            // These paths are static: each new TillClient points them at its own folder, ending
            // with a separator so file names can be appended.
            CTISFunctions.Path = folder + Path.DirectorySeparatorChar;
            CTISFunctions.ConfigFile = CTISFunctions.Path + "config.xml";
            CTISFunctions.ServerConfigFile = CTISFunctions.Path + "chipdna.config.xml";
            int port = FreePort();
            TillServer.Start("127.0.0.1", port);
            socket = new WebSocket("ws://127.0.0.1:" + port + "/");
            socket.OnMessage += (sender, e) => messages.Add(JObject.Parse(e.Data));
            socket.Connect();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 lets the system pick an unused loopback port, read back from the
            // listener before it is stopped.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Sets the text of an element of a config file in the folder, e.g. ("config.xml", "/CTIS/Moneris/TerminalPort", "1").</summary>
        public void SetConfig(string file, string xpath, string value)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(folder, file));
            // SelectSingleNode takes the first match; a path with no match returns null and this
            // assignment throws.
            doc.SelectSingleNode(xpath).InnerText = value;
            doc.Save(Path.Combine(folder, file));
        }

        public string ConfigValue(string file, string xpath)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(folder, file));
            return doc.SelectSingleNode(xpath).InnerText;
        }

        /// <summary>Sends a request and returns the next message.</summary>
        public JObject Send(string request)
        {
            // Requests are written with single quotes inside C# strings; every ' becomes " before
            // sending, so no value can hold an apostrophe.
            socket.Send(request.Replace('\'', '"'));
            return Next();
        }

        public JObject Next()
        {
            JObject message;
            // Waits up to 10 s for a message, then fails the test with this text.
            Assert.True(messages.TryTake(out message, TimeSpan.FromSeconds(10)), "no message from the service");
            return message;
        }

        public void Dispose()
        {
            socket.Close();
            TillServer.Stop();
            // The recursive delete also removes every config edit made through SetConfig.
            Directory.Delete(folder, true);
        }
    }
}
