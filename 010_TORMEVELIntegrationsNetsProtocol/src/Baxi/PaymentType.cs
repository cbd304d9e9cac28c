namespace TORMEVEL.Integrations.Nets.Protocols.Baxi
{
    /// <summary>
    /// TransferAmount's Type1 codes for the payment and capture commands.
    /// </summary>
    public enum PaymentType : byte
    {
        NormalPayment = 50,
        AuthorisationCompletion = 51
    }
}
