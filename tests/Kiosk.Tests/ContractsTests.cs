/*
 * Checks two contract behaviours. One is DesiredKioskSettings filtering its receipt-type list; the
 * other is MonitorEvent keeping each detail's concrete type through a Json.NET round trip.
 */
using Newtonsoft.Json;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using Xunit;

namespace Kiosk.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void SupportedReceiptTypes_KeepsOnlyExactKnownTypes()
        {
            var settings = new DesiredKioskSettings();
            Assert.Equal("orderconfirmation,cashreceipt", settings.SupportedReceiptTypes);

            // Trace: the leading space before orderconfirmation is trimmed, CashReceipt is dropped
            // because the match is exact, giftcard is unknown, and the repeated orderconfirmation
            // is dropped. What remains is "cashreceipt,orderconfirmation", in the order the names
            // first appeared.
            settings.SupportedReceiptTypes = "cashreceipt, orderconfirmation,CashReceipt,giftcard,orderconfirmation";
            Assert.Equal("cashreceipt,orderconfirmation", settings.SupportedReceiptTypes);
        }

        [Fact]
        public void MonitorEvent_WithLooseDetails_RoundTripsThroughJsonByCode()
        {
            var monitorEvent = new MonitorEvent("KioskPrinter", "k1",
                new MonitorEvent.Printer.PaperEmpty(true),
                new MonitorEvent.Connection.Status("Online"));

            var json = JsonConvert.SerializeObject(monitorEvent);
            // The detail's code is the CLR full name of its type, with + before each nested type.
            // The test expects reading the JSON back to restore those concrete detail types.
            Assert.Contains("\"code\":\"TORMEVEL.Contracts.Monitors.MonitorEvent+Printer+PaperEmpty\"", json);

            var read = JsonConvert.DeserializeObject<MonitorEvent>(json);
            Assert.Equal("KioskPrinter", read.sourceType);
            Assert.True(Assert.IsType<MonitorEvent.Printer.PaperEmpty>(read.details[0]).paperEmpty);
            Assert.Equal("Online", Assert.IsType<MonitorEvent.Connection.Status>(read.details[1]).status);
        }
    }
}
