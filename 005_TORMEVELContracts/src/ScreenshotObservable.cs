/*
 * Static hub that pushes screenshot bytes to all current subscribers of one shared observable,
 * tracked in a static observer list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace TORMEVEL.Contracts
{
    public class ScreenshotObservable
    {
        private static List<IObserver<byte[]>> _observers = new List<IObserver<byte[]>>();
        private static IObservable<byte[]> _instance;

        public static IObservable<byte[]> Instance
        {
            // Built once on first read; disposing a subscription removes its observer and sends it
            // OnCompleted.
            get { return _instance ?? (_instance = Observable.Create<byte[]>(observer => {
                          _observers.Add(observer);
                          return Disposable.Create(() =>
                          {
                              _observers.Remove(observer);
                              observer.OnCompleted();
                          });
                  }));
          
        }
    }

        public static void OnNextScreenshot(byte[] screenshotBytes)
        {
            // Loops over a copy, so an observer that unsubscribes during OnNext does not alter the
            // list being iterated.
            _observers.ToList().ForEach(x => x.OnNext(screenshotBytes));
        }
    }
}
