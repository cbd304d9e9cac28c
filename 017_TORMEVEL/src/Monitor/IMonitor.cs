/*
 * Defines a named, pollable monitor that publishes events through an observable and is driven by
 * start, pause, resume, reset and stop calls.
 */
using TORMEVEL.Contracts.Monitors;
using System;
using System.Threading.Tasks;

namespace TORMEVEL.Monitor
{
    public interface IMonitor : IDisposable
    {
        IObservable<IMonitorEvent> Events { get; }
        string Name { get; }
        long Interval { get; }
        public Task Start();
        public Task Pause();
        public Task Resume();
        public Task Reset();
        public Task Stop();
        public void SetRequestUpdateFunc(Action requestUpdate);
    }
}
