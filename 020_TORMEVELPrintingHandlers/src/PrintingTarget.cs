namespace TORMEVEL.PrintingHandlers
{
    /// <summary>
    /// The printer a receipt goes to: the kiosk's receipt printer or the restaurant's (kitchen) printer.
    /// </summary>
    public enum PrintingTarget
    {
        Kiosk,
        Restaurant,
        KioskReceiptPrint = Kiosk,
        KitchenTicketPrint = Restaurant
    }
}
