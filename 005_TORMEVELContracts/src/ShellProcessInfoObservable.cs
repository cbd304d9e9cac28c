/*
 * Broadcasts each ShellProcessInfo passed to OnNextShellProcessInfo to every observer subscribed
 * to the shared Instance; with none subscribed, the value is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace TORMEVEL.Contracts
{
    public class ShellProcessInfoObservable
    {
        private static List<IObserver<ShellProcessInfo>> _observers = new List<IObserver<ShellProcessInfo>>();
        private static IObservable<ShellProcessInfo> _instance;

        public static IObservable<ShellProcessInfo> Instance
        {
            // Created lazily once; each Subscribe adds its observer to the static list, and
            // disposal removes it and completes that observer.
            get { return _instance ?? (_instance = Observable.Create<ShellProcessInfo>(observer => {
                          _observers.Add(observer);
                          return Disposable.Create(() =>
                          {
                              _observers.Remove(observer);
                              observer.OnCompleted();
                          });
                  }));
          
        }
    }

        public static void OnNextShellProcessInfo(ShellProcessInfo shellProcessInfo)
        {
            // ToList takes a snapshot, so removals triggered from inside OnNext leave this loop
            // intact.
            _observers.ToList().ForEach(x => x.OnNext(shellProcessInfo));
        }
    }
}
