namespace PaymentGateway.EmvSdk
{
    /// <summary>
    /// The values rise as setup advances, from Uninitialized 0 to Online 4.
    /// </summary>
    public enum TermState : int
    {
        Connected = 3,
        Initialized = 1,
        Online = 4,
        PortSet = 2,
        Uninitialized = 0
    }
}
