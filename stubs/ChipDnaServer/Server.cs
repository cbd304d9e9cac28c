// Stands in for the ChipDNA Server's client interface: listens on 127.0.0.1, reads one JSON request per line
// ({"Id":1,"Command":"GetStatus","TerminalId":"..","ApiKey":"..","Parameters":[{"Key":..,"Value":..}]}), answers
// each with {"Id":1,"Parameters":[..]} and pushes events ({"Event":"TransactionUpdate","Parameters":[..]}) to the
// connection whose request caused them. The payment device behind it is PaymentDevice.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ChipDnaServer
{
    public class Server : IDisposable
    {
        private readonly TcpListener listener;
        private readonly List<Connection> connections = new List<Connection>();
        private readonly PaymentDevice device = new PaymentDevice();

        /// <param name="port">The port on 127.0.0.1; 0 takes a free one (see Port).</param>
        public Server(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "ChipDnaServer accept" }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var connection = new Connection(listener.AcceptTcpClient());
                    lock (connections)
                        connections.Add(connection);
                    new Thread(() => Serve(connection)) { IsBackground = true, Name = "ChipDnaServer client" }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Stopped.
            }
        }

        private void Serve(Connection connection)
        {
            try
            {
                var reader = new StreamReader(connection.Client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var request = JsonConvert.DeserializeObject<Message>(line);
                    var parameters = request.Parameters ?? new Params();
                    Console.WriteLine($"{connection.Name} -> {request.Command} {parameters}");
                    Params reply;
                    try
                    {
                        reply = device.Handle(connection, request.Command, parameters, request.TerminalId);
                    }
                    catch (FormatException e)
                    {
                        reply = PaymentDevice.Error("InvalidParameter", e.Message);
                    }
                    Console.WriteLine($"{connection.Name} <- {request.Command} {reply}");
                    connection.Send(new Message { Id = request.Id, Parameters = reply });
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is JsonException)
            {
                // Connection closed or unreadable.
            }
            connection.Client.Close();
            lock (connections)
                connections.Remove(connection);
        }

        public void Dispose()
        {
            listener.Stop();
            lock (connections)
                connections.ForEach(c => c.Client.Close());
        }
    }

    /// <summary>One client connection; requests and pushed events share its writer.</summary>
    public class Connection
    {
        private static int count;
        private readonly StreamWriter writer;

        public Connection(TcpClient client)
        {
            Client = client;
            Name = "client#" + Interlocked.Increment(ref count);
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public TcpClient Client { get; }
        public string Name { get; }

        public void Send(Message message)
        {
            var line = JsonConvert.SerializeObject(message, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            lock (writer)
            {
                try
                {
                    writer.WriteLine(line);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // The client has gone; its events are dropped.
                }
            }
        }

        public void SendEvent(string name, Params parameters)
        {
            Console.WriteLine($"{Name} <= {name} {parameters}");
            Send(new Message { Event = name, Parameters = parameters });
        }
    }

    public class Message
    {
        public int Id { get; set; }
        public string Command { get; set; }
        public string Event { get; set; }
        public string TerminalId { get; set; }
        public string ApiKey { get; set; }
        public Params Parameters { get; set; }
    }

    /// <summary>An ordered list of key/value parameters.</summary>
    public class Params : List<KeyValuePair<string, string>>
    {
        public void Add(string key, string value) => Add(new KeyValuePair<string, string>(key, value));

        public string this[string key] => this.FirstOrDefault(p => p.Key == key).Value;

        public bool Has(string key) => !string.IsNullOrEmpty(this[key]);

        public bool IsTrue(string key) => bool.TryParse(this[key], out bool value) && value;

        public override string ToString() => string.Concat(this.Select(p => p.Key == "RECEIPT_DATA" ? "[RECEIPT_DATA, ..]" : $"[{p.Key}, {p.Value}]"));
    }
}
