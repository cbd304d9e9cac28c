namespace PaymentGateway.EmvSdk
{
    /// <summary>
    /// The values rise as setup advances, from Uninitialized 0 to Online 4. The device code uses the
    /// COM_* names for the same five values.
    /// </summary>
    public enum TermState : int
    {
        Connected = 3,
        Initialized = 1,
        Online = 4,
        PortSet = 2,
        Uninitialized = 0,
        COM_UNDEFINED = Uninitialized,
        COM_DETCTING = Initialized,
        COM_SETUP = PortSet,
        COM_CONNECTED = Connected,
        COM_OPERATIONAL = Online
    }
}
