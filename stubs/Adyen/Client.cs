// Stand-in for the Adyen .NET SDK's client side of the terminal API (Config, Client, PosPaymentCloudApi,
// PosPaymentLocalApi, EncryptionCredentialDetails, HttpClientException). A request goes as one JSON object
// {"SaleToPOIRequest":{"MessageHeader":{..},"<PayloadType>":{..}}} by HTTP POST to the configured endpoint and the
// reply {"SaleToPOIResponse":{..}} is read back. Cloud: to Config.CloudApiEndPoint with the X-API-Key header. Local:
// to Config.Endpoint, in plain JSON (no payload encryption) with a SecurityTrailer naming the key the terminal would
// decrypt with. A transport failure or an HTTP error status throws HttpClientException.
using System;
using System.IO;
using System.Net;
using System.Text;
using Adyen.HttpClient;
using Adyen.Model.Nexo;
using Adyen.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Adyen
{
    public class Config
    {
        public string CloudApiEndPoint { get; set; }
        public string Endpoint { get; set; }
        public string MerchantAccount { get; set; }
        public string XApiKey { get; set; }
        public Model.Enum.Environment Environment { get; set; }
    }

    public class Client
    {
        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        public Config Config { get; }

        public Client(Config config)
        {
            Config = config;
        }

        internal SaleToPOIResponse Send(string url, SaleToPOIRequest request, JObject securityTrailer)
        {
            var message = JObject.FromObject(request, Serializer);
            if (securityTrailer != null) message["SecurityTrailer"] = securityTrailer;
            var body = Encoding.UTF8.GetBytes(new JObject { ["SaleToPOIRequest"] = message }.ToString(Formatting.None));
            try
            {
                var http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/json";
                if (securityTrailer == null && Config.XApiKey != null) http.Headers["X-API-Key"] = Config.XApiKey;
                using (var stream = http.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var response = http.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var reply = JObject.Parse(reader.ReadToEnd());
                    return reply["SaleToPOIResponse"]?.ToObject<SaleToPOIResponse>(Serializer);
                }
            }
            catch (WebException e)
            {
                throw new HttpClientException(e.Message, e);
            }
        }
    }
}

namespace Adyen.Model.Enum
{
    public enum Environment
    {
        Test,
        Live
    }
}

namespace Adyen.HttpClient
{
    public class HttpClientException : Exception
    {
        public HttpClientException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Adyen.Security
{
    public class EncryptionCredentialDetails
    {
        public int AdyenCryptoVersion { get; set; }
        public string KeyIdentifier { get; set; }
        public string Password { get; set; }
        public int KeyVersion { get; set; }
    }
}

namespace Adyen.Service
{
    public class PosPaymentCloudApi
    {
        private readonly Client _client;

        public PosPaymentCloudApi(Client client)
        {
            _client = client;
        }

        public SaleToPOIResponse TerminalApiCloudSync(SaleToPOIRequest saleToPoiRequest)
        {
            return _client.Send(_client.Config.CloudApiEndPoint, saleToPoiRequest, null);
        }
    }

    public class PosPaymentLocalApi
    {
        private readonly Client _client;

        public PosPaymentLocalApi(Client client)
        {
            _client = client;
        }

        public SaleToPOIResponse TerminalApiLocal(SaleToPOIRequest saleToPoiRequest, EncryptionCredentialDetails encryptionCredentialDetails)
        {
            // The Adyen SDK's local trailer also carries a nonce and an HMAC derived from the
            // password. This stub sends only the key's identity and never reads Password.
            var securityTrailer = new JObject
            {
                ["AdyenCryptoVersion"] = encryptionCredentialDetails.AdyenCryptoVersion,
                ["KeyIdentifier"] = encryptionCredentialDetails.KeyIdentifier,
                ["KeyVersion"] = encryptionCredentialDetails.KeyVersion
            };
            return _client.Send(_client.Config.Endpoint, saleToPoiRequest, securityTrailer);
        }
    }
}
