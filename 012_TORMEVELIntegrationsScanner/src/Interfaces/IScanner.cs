/*
 * Scanner contract: initialize with settings, then subscribe to read results delivered as strings.
 */
using System;
using TORMEVEL.Contracts;

namespace TORMEVEL.Integrations.Scanner.Interfaces
{
    public interface IScanner : IDisposable
    {
        void InitializeDevice(ScannerSettings scannerSettings);
        IObservable<string> WhenReadEventOccurred { get; }
    }
}
