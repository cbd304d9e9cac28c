namespace TORMEVEL.Integrations.Scanner.Scanners
{
    /// <summary>
    /// Driver for an Opticon scanner on a serial port. It sends each code unprompted with a trailing
    /// carriage return, as the DSM0400 does, so it is driven the same way.
    /// </summary>
    public class OpticonScanner : DSM0400
    {
    }
}
