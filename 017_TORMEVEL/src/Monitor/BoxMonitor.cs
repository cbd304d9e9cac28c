/*
 * Polls a box switch and a lock file and publishes their combined state as a stream of monitor
 * events. Start builds an observable whose async loop waits an interval, then reads the switch
 * through a lazily created serial client. If the switch is closed while the lock file is unlocked,
 * the loop locks the file. It emits a state event only when the reading differs from the last one,
 * and a heartbeat every pass. Pause and Resume toggle a flag the wait loop checks. Stop sets a
 * stop flag and blocks until the loop clears its running flag.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using static TORMEVEL.Contracts.Monitors.MonitorEvent;
using TORMEVEL.Integrations.BoxSwitch;
using log4net;
using Newtonsoft.Json;
using LockState = TORMEVEL.Integrations.BoxSwitch.LockState;

namespace TORMEVEL.Monitor
{
	/// <summary>
	/// Pairs one switch reading with the lock-file state for a single poll; statusChanged compares
	/// both fields.
	/// </summary>
	public class SwitchStatus
	{
		public SwitchState SwitchState { get; set; }

		public LockState LockState { get; set; }

		public SwitchStatus(SwitchState switchState, LockState lockState)
		{
			SwitchState = switchState;
			LockState = lockState;
		}
	}

	public class BoxMonitor : IMonitor
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(BoxMonitor));

		public string Name { get; }

		private IObservable<IMonitorEvent> events;
		public IObservable<IMonitorEvent> Events => events;
		/// <summary>
		/// While true, the wait loop keeps delaying an interval at a time and no poll happens.
		/// </summary>
		private static bool _locked = false;
		private int _interval;
		public long Interval => _interval;

		private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);

		/// <summary>
		/// Last reading seen; null makes the next successful read count as a change.
		/// </summary>
		private SwitchStatus _currentStatus;
		private DesiredBoxSwitchSettings _boxSwitchSettings;

		private static bool _isRequestingStop = false;
		private static bool _isRunning = false;

		private string startedString = "started";

		private Action RequestUpdateFunc;

		private BoxSwitchClient _boxSwitchClient;

		private LockFileClient _lockFileClient;

		public BoxMonitor(DesiredBoxSwitchSettings boxSwitchSettings, string name = "")
		{
			_interval = boxSwitchSettings.Interval;
			_boxSwitchSettings = boxSwitchSettings;
			Name = name;
			_lockFileClient = new LockFileClient("switch.lock");
		}

		public Task Start()
		{
			// Only the first call builds the stream and returns true; later calls return false and
			// keep the existing stream.
			if (events == null)
			{
				_isRequestingStop = false;
				// Observable.Create runs the async body per subscription, so polling starts only
				// once something subscribes.
				var observable = Observable.Create<IMonitorEvent>(
					async observer =>
					{
						Log.Info($"BoxSwitchMonitor {startedString}.");
						startedString = "restarted";
						_isRunning = true;
						// Loop state is static, so every BoxMonitor instance shares one stop
						// request, one running flag and one pause flag; Start clears the stop
						// request.
						while (!_isRequestingStop)
						{
							// The do-while always waits at least one interval before a poll, and
							// while paused keeps waiting until resumed or stopped.
							do
							{
								await Task.Delay(TimeSpan.FromMilliseconds(_interval));
							}
							while (_locked && !_isRequestingStop);

							try
							{
								var currentStatus = GetSwitchBoxAndLockFileStatus();

								if (currentStatus != null)
								{
									// Emits on the first read or any change; two identical
									// readings in a row produce one event.
									if (_currentStatus == null || statusChanged(currentStatus, _currentStatus))
									{
										observer.OnNext(new MonitorEvent("BoxSwitchMonitor", Name,
											new MonitorEventBase[]
											{
												new Contracts.Monitors.MonitorEvent.BoxSwitch.LockState(currentStatus.LockState.ToString()),
												new Contracts.Monitors.MonitorEvent.BoxSwitch.SwitchState(currentStatus.SwitchState.ToString()),
											}));
									}
								}

								_currentStatus = currentStatus;
							}
							catch (Exception e)
							{
								// Any failure reports fixed lock and switch values and clears the
								// last reading, so the next successful read is emitted even if it
								// matches the one before the failure.
								Log.Error($"GetSwitchBoxAndLockFileStatus exception on kiosk with message: {e.Message}");
								observer.OnNext(new MonitorEvent("BoxSwitchMonitor", Name,
									new MonitorEventBase[]
									{
										new Contracts.Monitors.MonitorEvent.BoxSwitch.LockState("0"),
										new Contracts.Monitors.MonitorEvent.BoxSwitch.SwitchState("1"),
									}));
								_currentStatus = null;
							}
							finally
							{
								// The heartbeat goes out on every pass, whether the poll succeeded
								// or failed.
								observer.OnNext(new MonitorEvent("BoxSwitchMonitor", Name,
									new MonitorEventBase[]
									{
										new Contracts.Monitors.MonitorEvent.Heartbeat(Name)
									}));
							}
						}

						// Stop waits for this flag to clear.
						_isRunning = false;
					});

				// Retry resubscribes to the loop if the sequence ends with an error.
				events = observable.Retry();
				return Task.FromResult(true);
			}

			return Task.FromResult(false);
		}

		private SwitchStatus GetSwitchBoxAndLockFileStatus()
		{
			// If client creation throws, the field stays null and the next poll tries again.
			if (_boxSwitchClient == null)
			{
				SetupBoxSwitchClient();
			}

			Log.Debug($"Getting box status");
			var switchState = _boxSwitchClient.GetSwitchState();

			// Relocking here comes before the read below, so the reported lock state includes it.
			if (switchState == SwitchState.CLOSED && _lockFileClient.IsUnlocked())
			{
				_lockFileClient.Lock();
			}

			var lockState = _lockFileClient.GetLockState();
			var switchStatus = new SwitchStatus(switchState, lockState);
			Log.Debug($"SwitchStatus: {JsonConvert.SerializeObject(switchStatus, Formatting.Indented)}");

			return switchStatus;
		}

		private bool statusChanged(SwitchStatus status, SwitchStatus currentStatus)
		{
			// True when either field differs.
			var lockStateUnchanged = status.LockState.Equals(currentStatus.LockState);
			if (lockStateUnchanged)
			{
				return !status.SwitchState.Equals(currentStatus.SwitchState);
			}

			return true;
		}

		private void SetupBoxSwitchClient()
		{
			try
			{
				// Auto-detection passes the excluded ports to the client; otherwise the configured
				// port is used.
				if (_boxSwitchSettings.AutoDetectComPort)
				{
					_boxSwitchClient = new BoxSwitchClient(_boxSwitchSettings.ExcludePorts);
				}
				else
				{
					_boxSwitchClient = new BoxSwitchClient(_boxSwitchSettings.ComPort);
				}

				Log.Info($"BoxSwitchMonitor Connected to ComPort: {_boxSwitchClient.GetComPort()}");
			}
			catch (Exception e)
			{
				Log.Error($"BoxSwitchMonitor Failed to create BoxSwitchClient, AutoDetectComPort: {_boxSwitchSettings.AutoDetectComPort}, ComPort: {_boxSwitchSettings.ComPort}", e);
				// Rethrown so the poll loop's catch reports the failure values.
				throw;
			}
		}

		public Task Pause()
		{
			_locked = true;
			Log.Info("BoxSwitchMonitor paused.");
			return Task.FromResult(true);
		}

		public Task Resume()
		{
			_locked = false;
			Log.Info("BoxSwitchMonitor resumed.");
			return Task.FromResult(true);
		}

		public void Dispose()
		{
			Log.Info("BoxSwitchMonitor disposed.");
		}

		public Task Stop()
		{
			Log.Info("BoxSwitchMonitor stopping...");
			// The loop sees the flag only after its current delay, so this can block for up to one
			// interval plus the two-second check.
			_isRequestingStop = true;
			
			while (_isRunning)
			{
				Task.Delay(TimeSpan.FromSeconds(2)).Wait();
			}
			
			Log.Info("BoxSwitchMonitor stopped.");
			return Task.FromResult(true);
		}

		public void SetRequestUpdateFunc(Action requestUpdate)
		{
			RequestUpdateFunc = requestUpdate;
		}

		public Task Reset()
		{
			// The next successful poll is then emitted even if unchanged.
			_currentStatus = null;
			Log.Info($"{GetType().Name} reset.");
			return Task.FromResult(true);
		}
	}
}
