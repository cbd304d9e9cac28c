/*
 * Sets a Transaction's typed amount under a given thread culture, then checks the amount it reads
 * back, the message its indexer gives for "AmountCurrent", and whether a sale can start. A comma
 * decimal under sv-SE reads back with a point. Three decimals, a negative, zero and a ten-digit
 * value are each refused with their own message.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace ChipDnaClient.Tests
{
    public class ChipDnaClientGuiTransactionTests
    {
        [Theory]
        [InlineData("en-GB", "12.50", "12.50", null)]
        [InlineData("sv-SE", "12,50", "12.50", null)]
        [InlineData("en-GB", "1.505", "1.00", "The amount specified is invalid.")]
        [InlineData("en-GB", "-5", "1.00", "The amount specified is invalid.")]
        [InlineData("en-GB", "0", "1.00", "Amount cannot be zero.")]
        [InlineData("en-GB", "1234567890", "1.00", "The amount value is too large.")]
        public void A_typed_amount_is_taken_in_the_users_culture_or_refused_with_a_message(string culture, string typed, string amount, string error)
        {
            // The culture belongs to the thread, so it is saved and restored in finally; otherwise
            // later tests on this thread would parse amounts in the culture set here.
            var previous = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try
            {
                var transaction = new global::ChipDnaClient.DataObjects.Transaction { AmountCurrent = typed };

                // Every refused entry ("1.505", "-5", "0", "1234567890") is expected to leave
                // Amount reading 1.00.
                Assert.Equal(amount, transaction.Amount);
                // The message is looked up by the property name; null is expected whenever the
                // amount was accepted.
                Assert.Equal(error, transaction["AmountCurrent"]);
                // A sale may start exactly when there is no message for the amount.
                Assert.Equal(error == null, transaction.CanStartSaleTransaction);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }
    }
}
