/*
 * Checks that Json.NET reading into a base type yields the known subclass whose fields match the
 * JSON. When no subclass matches, it throws SerializationException, and a $type name written into
 * the JSON decides instead of the fields.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Xunit;
using ZALDAFEN.Services.Contracts.Models.Orders;
using ZALDAFEN.Services.Contracts.Models.Payment;
using ZALDAFEN.Services.Contracts.Models.Rules;

namespace Kiosk.Tests
{
    public class KnownTypeConverterTests
    {
        [Fact]
        public void Json_for_a_base_class_becomes_the_known_subclass_with_the_same_fields()
        {
            // Both objects are serialised without type names, so on reading only their fields can
            // select ReplaceProduct and ChipDnaPaymentMethod.
            var ruleJson = JsonConvert.SerializeObject(new ReplaceProduct { ProductIds = { 4 }, ReplacementId = 9, Comment = "swap" });
            var paymentJson = JsonConvert.SerializeObject(new Payment { Amount = 12.5m, PaymentMethod = new ChipDnaPaymentMethod(CardIssuer.Visa, "****1234") });

            var rule = Assert.IsType<ReplaceProduct>(JsonConvert.DeserializeObject<BaseRule>(ruleJson));
            var method = Assert.IsType<ChipDnaPaymentMethod>(JsonConvert.DeserializeObject<Payment>(paymentJson).PaymentMethod);

            Assert.Equal(9, rule.ReplacementId);
            Assert.Equal(new[] { 4 }, rule.ProductIds);
            Assert.Equal("****1234", method.MaskedCardNumber);
            Assert.Equal(CardIssuer.Visa, method.Issuer);
        }

        [Fact]
        public void Json_that_matches_no_known_subclass_is_rejected()
        {
            // Id and Issuer alone match no known PaymentMethodBase subclass, so
            // SerializationException is expected.
            Assert.Throws<SerializationException>(() => JsonConvert.DeserializeObject<PaymentMethodBase>("{\"Id\":\"1\",\"Issuer\":0}"));
        }

        [Fact]
        public void A_type_name_in_the_json_wins_over_the_field_match()
        {
            // TypeNameHandling.Objects writes the $type property, and reading with the same
            // settings picks PayPalPaymentMethod from it.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects };
            var json = JsonConvert.SerializeObject(new PayPalPaymentMethod { Email = "a@b.se" }, settings);

            var method = JsonConvert.DeserializeObject<PaymentMethodBase>(json, settings);

            Assert.Equal("a@b.se", Assert.IsType<PayPalPaymentMethod>(method).Email);
        }
    }
}
