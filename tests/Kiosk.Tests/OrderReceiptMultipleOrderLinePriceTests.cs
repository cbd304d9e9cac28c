/*
 * Checks the + operators on receipt prices. Gross and Net are summed. VAT entries are merged by
 * VatType, in the order each type first appears. Neither operand is changed. A null operand, or
 * EmptyPrice, gives back the other side.
 */
using Xunit;
using ZALDAFEN.Services.Core.Order.Receipts;

namespace Kiosk.Tests
{
    public class OrderReceiptMultipleOrderLinePriceTests
    {
        private static OrderReceiptVat Vat(string type, long amount) => new OrderReceiptVat { VatType = type, Amount = amount };

        [Fact]
        public void Adding_prices_sums_gross_and_net_and_merges_vat_by_type()
        {
            var total = new OrderReceiptMultipleOrderLinePrice { Gross = 1000, Net = 900, Vat = new[] { Vat("12%", 100) } };

            var sum = total
                + new OrderReceiptOrderLinePrice { Gross = 500, Net = 400, Vat = Vat("25%", 100) }
                + new OrderReceiptMultipleOrderLinePrice { Gross = 200, Net = 180, Vat = new[] { Vat("12%", 20), Vat("6%", 5) } };

            // Gross: 1000 + 500 + 200 = 1700. Net: 900 + 400 + 180 = 1480. VAT: 12% is 100 + 20 =
            // 120, while 25% and 6% keep their single amounts.
            Assert.Equal(1700, sum.Gross);
            Assert.Equal(1480, sum.Net);
            Assert.Equal(new[] { Vat("12%", 120), Vat("25%", 100), Vat("6%", 5) }, sum.Vat);
            // The left operand's VAT array is not modified by the additions.
            Assert.Equal(new[] { Vat("12%", 100) }, total.Vat);
        }

        [Fact]
        public void Adding_nothing_or_to_an_empty_price_keeps_the_other_side()
        {
            var total = new OrderReceiptMultipleOrderLinePrice { Gross = 10, Vat = new[] { Vat("12%", 1) } };

            // Adding null returns the very same instance, not a copy.
            Assert.Same(total, total + (OrderReceiptOrderLinePrice)null);
            Assert.Equal(new[] { Vat("12%", 1) }, (OrderReceiptMultipleOrderLinePrice.EmptyPrice + total).Vat);
            Assert.Equal(new[] { Vat("25%", 2) }, (OrderReceiptMultipleOrderLinePrice.EmptyPrice + new OrderReceiptOrderLinePrice { Vat = Vat("25%", 2) }).Vat);
        }
    }
}
