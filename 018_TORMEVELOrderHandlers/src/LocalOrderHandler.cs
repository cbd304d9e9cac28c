/*
 * Places kiosk orders over HTTP with a remote order service and fetches receipt data from it.
 * PlaceOrder reshapes the incoming blob into an anonymous object tree. PlaceOrderInFoService
 * serializes that tree with a contract resolver that rewrites the type-marker property name, posts
 * it, and unpacks the check number and receipt from a 201 response. Any other outcome throws, and
 * PlaceOrder logs the exception and rethrows it. One HttpClient per instance sends the device id
 * and token headers set in the constructor, and both URLs are built from the trimmed base address.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using TORMEVEL.Contracts.Orders;
using ZALDAFEN.Services.Contracts;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace TORMEVEL.OrderHandlers
{
    public class LocalOrderHandler : IOrderHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LocalOrderHandler));
        private readonly string foServicesBaseUrl;
        /// <summary>
        /// Rebuilt on each access from the base URL, so it reflects the trimmed value set in the
        /// constructor.
        /// </summary>
        private string PlaceOrderInFoServicesUrl => $"{foServicesBaseUrl}/api/orders/orders";
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly JsonSerializer _serializer = new JsonSerializer();

        /// <summary>
        /// Used both to serialize outgoing orders and to parse the products JSON.
        /// TypeNameHandling.None stops Json.NET from writing or acting on its own type metadata, so
        /// the renamed property is treated as plain data.
        /// </summary>
        private readonly JsonSerializerSettings _foOrderSerializationSettings = new JsonSerializerSettings
        {
            ContractResolver = FoServicesOrderJsonContractResolver.Instance,
            TypeNameHandling = TypeNameHandling.None
        };

        private readonly JsonSerializerSettings _foOrderReceiptDataDeserializationSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None
        };

        public LocalOrderHandler(string servicesUrl, string servicesToken, string deviceId)
        {
            // Trailing slashes are removed so that appending "/api/..." gives a single separator;
            // for example, "base/" becomes "base". A null URL stays null, and the built URLs then
            // begin with "/api".
            foServicesBaseUrl = servicesUrl?.TrimEnd('/');
            _httpClient.DefaultRequestHeaders.Add("Kiosk-DeviceId", deviceId);
            _httpClient.DefaultRequestHeaders.Add("Kiosk-FOServicesToken", servicesToken);
        }

        private string GetOrderReceiptDataFromFoServicesUrl(int storeId, string userId, DateTimeOffset createDate)
        {
            // Each query value is percent-escaped, and createDate uses the round-trip "o" format,
            // which keeps the offset. Uri.EscapeDataString throws on a null userId, so a user id
            // is required.
            return $"{foServicesBaseUrl}/api/orders/getorderreceiptdata?storeId={Uri.EscapeDataString(storeId.ToString())}&userId={Uri.EscapeDataString(userId)}&createDate={Uri.EscapeDataString(createDate.ToString("o"))}";
        }
        
        
        public async Task<PlaceOrderResult> PlaceOrder(string orderNumber, PlaceOrderBlob placeOrderBlob)
        {
            Log.Debug("Placing directly from kiosk");

            Log.Debug("Converting PlaceOrderBlob to foServicesOrderFormat");
            // Conversion runs before the try block, so a blob without PaymentDetails fails here
            // with an exception that the handlers below do not log.
            var foServicesOrder = ConvertToFoServicesOrderFormat(placeOrderBlob);

            // This flag is set only once the service call returns. Every catch below rethrows, so
            // a result that is returned always reports success.
            bool wasOrderPlacedSuccessfully = false;
            string foServicesOrderNumber;
            Services.Core.Order.Receipts.OrderReceiptData foOrderReceiptData;
            try
            {
                Log.Debug($"Placing order in foServices '{PlaceOrderInFoServicesUrl}'");
                (foServicesOrderNumber, foOrderReceiptData) = await PlaceOrderInFoService(placeOrderBlob.OrderReference, foServicesOrder)
                    .ConfigureAwait(false);
                Log.Info($"LocalOrder '{placeOrderBlob.OrderReference}' placed in FO Services. External order reference received: '{foServicesOrderNumber}'");
                wasOrderPlacedSuccessfully = true;
            }
            catch(HttpException ex)
            {
                // PlaceOrderInFoService throws HttpException for a 401 response. The catches run
                // from most to least specific, and each uses a bare throw so the caller receives
                // the original exception and stack.
                Log.Error("Cold not access FO Services", ex);
                throw;
            }
            catch(HttpRequestException ex)
            {
                // HttpClient raises HttpRequestException when the request itself cannot be
                // completed, such as on a connection failure.
                Log.Error("Could not perform request", ex);
                throw;
            }
            catch (Exception ex)
            {
                // Catches everything else, including a non-201 status or a response that lacks the
                // expected fields.
                Log.Error($"LocalOrder '{placeOrderBlob.OrderReference}' failed being placed.", ex);
                throw;
            }

            return new PlaceOrderResult
            {
                WasOrderPlacedSuccessfully = wasOrderPlacedSuccessfully,
                CheckNumber = foServicesOrderNumber,
                OrderReceiptData = foOrderReceiptData
            };
        }

        public async Task<Services.Core.Order.Receipts.OrderReceiptData> GetOrderReceiptDataAsync(System.DateTimeOffset createDate, int storeId, string userId)
        {
            // The status code is checked here, so an error response throws instead of being
            // deserialized as receipt data.
            using var response = await _httpClient.GetAsync(GetOrderReceiptDataFromFoServicesUrl(storeId, userId, createDate));
            response.EnsureSuccessStatusCode();
            using var text = await response.Content
                .ReadAsStreamAsync().ConfigureAwait(false);
            
            using var reader = new StreamReader(text);
            using var jsonReader = new JsonTextReader(reader);
            // The body is deserialized straight from the stream with the default serializer,
            // without first reading it into a string.
            return _serializer.Deserialize<Services.Core.Order.Receipts.OrderReceiptData>(jsonReader);
        }
        
        /// <summary>
        /// Json.NET calls CreateProperty for each member while it builds a type's contract.
        /// Swapping "__type" and "$type" here lets C# code produce a "$type" key, since C# cannot
        /// name a member "$type". For example, the payment method's __type member is written as
        /// "$type".
        /// </summary>
        private class FoServicesOrderJsonContractResolver : DefaultContractResolver
        {
            private FoServicesOrderJsonContractResolver()
            { 
            }

            /// <summary>
            /// A single shared instance lets Json.NET reuse this resolver's cached contracts across
            /// calls.
            /// </summary>
            public static readonly FoServicesOrderJsonContractResolver Instance =
                new FoServicesOrderJsonContractResolver();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var prop = base.CreateProperty(member, memberSerialization);

                if (prop.PropertyName.Equals("__type"))
                    prop.PropertyName = "$type";

                else if (prop.PropertyName.Equals("$type"))
                    prop.PropertyName = "__type";

                return prop;
            }
        }

        private async Task<(string orderNumber, Services.Core.Order.Receipts.OrderReceiptData orderReceiptData)> PlaceOrderInFoService(string orderNumber, object foServicesOrder)
        {
            var orderContent = JsonConvert.SerializeObject(foServicesOrder, _foOrderSerializationSettings);
            Log.Debug($"Sending order data to FO.Services for order '{orderNumber}' to url '{PlaceOrderInFoServicesUrl}'");
            var response = await _httpClient.PostAsync(PlaceOrderInFoServicesUrl, new StringContent(orderContent, Encoding.UTF8, "application/json"));
            // Only 201 Created counts as success; a 200 or any other 2xx status falls through to
            // the generic failure at the end.
            if (response.StatusCode == System.Net.HttpStatusCode.Created)
            {
                var placeOrderResponseJson = await response.Content.ReadAsStringAsync();
                Log.Debug($"Received place order response from FO.Services for order '{orderNumber}'. Trying to interpret it as JSON.");
                // The body is first read into an ExpandoObject so that both keys can be checked by
                // name before any typed conversion. Key lookup through its dictionary is
                // case-sensitive.
                dynamic placeOrderResponse = JsonConvert.DeserializeObject<ExpandoObject>(placeOrderResponseJson, new ExpandoObjectConverter());
                if ((placeOrderResponse as IDictionary<string, object>).ContainsKey("CheckNumber") &&
                    (placeOrderResponse as IDictionary<string, object>).ContainsKey("OrderReceiptData"))
                {
                    // OrderReceiptData is serialized back to JSON and read into the typed receipt
                    // class. The cast expects CheckNumber to be a JSON string.
                    using (var orderReceiptDataJsonReader = new JsonTextReader(new StringReader(JsonConvert.SerializeObject(placeOrderResponse.OrderReceiptData))))
                    {
                        return ((string)placeOrderResponse.CheckNumber, _serializer.Deserialize<Services.Core.Order.Receipts.OrderReceiptData>(orderReceiptDataJsonReader));
                    }
                }

                // The full response body goes only to the log; the thrown message leaves it out.
                var errorMessage = $"Order response from FO.Services did not have both of check number and OrderReceiptData. Response content was: {placeOrderResponseJson}";
                Log.Error(errorMessage);
                throw new Exception("Order response from FO.Services was missing check number of OrderReceiptData.");
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                var unauthorizedMessage = "Call to FO.Services was unauthorized";
                Log.Error(unauthorizedMessage);
                // A 401 status gets its own exception type so that PlaceOrder's first catch can
                // log it separately.
                throw new HttpException(401, unauthorizedMessage);
            }
            
            // For any other status the body is logged for diagnosis, while the exception carries
            // only the order reference and the status code.
            var content = await response.Content.ReadAsStringAsync();
            Log.Error($"Failed placing order '{orderNumber}' in FO.Services. Response statusCode: '{response.StatusCode}'. Response content: '{content}'");
            throw new Exception($"Failed placing order '{orderNumber}' in FO.Services. Response statusCode: '{response.StatusCode}'");
        }
        
        private object ConvertToFoServicesOrderFormat(PlaceOrderBlob placeOrder)
        {
            var paymentDetails = placeOrder.PaymentDetails;

            var foServicesPaymentDetails = new
            {
                amount = paymentDetails.Amount,
                currency = placeOrder.PaymentDetails.Currency ?? "SEK", //We assume that currency is SEK when none is given
                paymentMethod = new
                {
                    __type = "FO.Services.Contracts.Models.Payment.ChipDnaPaymentMethod, FO.Services.Contracts",
                    token = "", 
                    cardIssuer = paymentDetails.CardIssuer,
                    expiryDate = paymentDetails.ExpiryDate,
                    paymentAuthDateTime = paymentDetails.PaymentAuthDateTime,
                    maskedCardNumber = paymentDetails.MaskedCardNumber
                },
                transactionReference = paymentDetails.TransactionReference,
                
            };
            
            // orderDate and createdDate both take the blob's CreatedDate. menuType, state, and the
            // terminal's type and channel are fixed strings, and properties serializes as an empty
            // JSON object.
            var foServicesOrder = new
            {
                orderDate = placeOrder.CreatedDate,
                paymentDetails = foServicesPaymentDetails,
                @class = placeOrder.Class,
                menuType = "Kiosk", //We call it Kiosk in FO.Services
                state = "Created",
                products = GetProductsArray(placeOrder),
                terminal = new
                {
                    id = placeOrder.KioskDeviceId,
                    properties = new { },
                    ticketRangeCode = "00000",
                    type = "Kiosk",
                    channel = "ObbeTia"
                },
                store = new
                {
                    id = placeOrder.StoreId
                },
                createdDate = placeOrder.CreatedDate,
                uiCultureCode = placeOrder.UICultureCode,
                menuCultureCode = placeOrder.MenuCultureCode,
            };
            
            return foServicesOrder;
        }

        private object GetProductsArray(PlaceOrderBlob placeOrder)
        {
            // ProductsJson is parsed into an object tree rather than embedded as a string, so the
            // products appear in the order JSON as nested structure instead of a quoted string.
            return JsonConvert.DeserializeObject(placeOrder.ProductsJson, _foOrderSerializationSettings);
        }
    }
}
