/*
 * Sends request messages as XML over HTTP POST and parses the reply into a type the caller
 * chooses. One client is kept per base URL in a static dictionary, each with its own HttpClient,
 * UTF-8 encoding without a byte order mark, and MessageSerializer. Send validates the request when
 * asked, serializes it and sets the content and requester headers. It deserializes only 2xx
 * replies; other statuses yield default(T), and any exception is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using TORMEVEL.Integrations.Planet.ThreeCXml.Messages;

namespace TORMEVEL.Integrations.Planet.ThreeCXml
{
    public class ThreeCXmlHttpClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ThreeCXmlHttpClient));
        private static object _instanceLockObject = new object();
        /// <summary>
        /// Keyed by the exact base URL string, so different spellings of one address get separate
        /// clients.
        /// </summary>
        private static readonly Dictionary<string, ThreeCXmlHttpClient> _instances = new Dictionary<string, ThreeCXmlHttpClient>();

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly Encoding _encoding;
        private readonly MessageSerializer _messageSerializer;

        public static ThreeCXmlHttpClient GetInstance(string baseUrl, long? timeoutInterval)
        {
            // An existing entry is returned as it is, so a different timeout passed for a known
            // URL has no effect.
            if (!_instances.ContainsKey(baseUrl))
            {
                lock (_instanceLockObject)
                {
                    _instances[baseUrl] = new ThreeCXmlHttpClient(baseUrl, new UTF8Encoding(false), timeoutInterval);
                }
            }

            return _instances[baseUrl];
        }

        private ThreeCXmlHttpClient(string url, Encoding encoding, long? timeoutInterval = null)
        {
            _encoding = encoding;
            //A bit lame solution to have to turn off certificat validations but at least a connection is possible,
            //or else the communication fails in some cases.
            var handler = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => { return true; }
            };
            // The timeout is given in milliseconds, so 30000 means 30 seconds.
            _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeoutInterval.Value) };
            _baseUrl = url ?? "";
            _messageSerializer = new MessageSerializer(this._encoding);
        }

        public async Task<T> Send<T>(Messages.Request request, bool validate = true)
        {
            if (validate) request.Validate();

            var uri = new Uri(_baseUrl ?? "");
            var reqSer = _messageSerializer.Serialize(request);
            Log.Debug("Request " + reqSer);
            var content = new StringContent(reqSer, _encoding);
            // StringContent sets a text/plain type with a charset; removing it first leaves
            // "text/xml" as the only Content-Type.
            content.Headers.Remove("Content-Type");
            content.Headers.Add("Content-Type", "text/xml");
            content.Headers.Add("RequesterLocationId", request.RequesterLocationId);

            var httpReqMsg = new HttpRequestMessage(HttpMethod.Post, uri);
            httpReqMsg.Content = content;
            httpReqMsg.Headers.Add("Connection", "Close");
            // RequesterStationId is sent only when it is set, while RequesterLocationId is always
            // added.
            if (request.RequesterStationId != null) content.Headers.Add("RequesterStationId", request.RequesterStationId);

            try
            {
                var httpResMsg = await _httpClient.SendAsync(httpReqMsg);
                if (httpResMsg.IsSuccessStatusCode) //I.e status code in the range of 200-299
                {
                    var respStr = await httpResMsg.Content.ReadAsStringAsync();
                    Log.Debug("Response " + respStr);
                    try
                    {
                        return _messageSerializer.Deserialize<T>(respStr);

                    }
                    catch(Exception)
                    {
                        Log.Info("Could not deserialize response " + respStr);
                        throw;
                    }
                }
                else
                {
                    var respStr = await httpResMsg.Content.ReadAsStringAsync();
                    Log.Debug("Response " + respStr);
                    // For reference types this is null, so callers have to check the result.
                    return default(T);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Send timeout, Message: " + ex.Message);
                // This also catches the deserialization failure rethrown above, so that case is
                // logged twice.
                throw;
            }
        }
    }
}
