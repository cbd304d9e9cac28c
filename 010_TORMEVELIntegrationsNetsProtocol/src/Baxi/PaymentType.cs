namespace TORMEVEL.Integrations.Nets.Protocols.Baxi
{
    /// <summary>
    /// TransferAmount's Type1 codes for the payment and capture commands. 50 is the payment code the
    /// command comments name; the files give no code for the completion of an authorisation, and no
    /// job sends one.
    /// </summary>
    public enum PaymentType : byte
    {
        NormalPayment = 50,
        AuthorisationCompletion = 51
    }
}
