namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    // Message parts the terminal may send and this sale system never reads; they are kept as
    // element types only.

    public class ContentInformationType
    {
    }

    public class SensitiveCardDataType
    {
    }

    public class LoyaltyAmountType
    {
    }

    public class CheckDataType
    {
    }

    public class MobileDataType
    {
    }

    public class CurrencyConversionType
    {
    }

    public class PaymentAcquirerDataType
    {
    }
}
