/*
 * Lazily creates one static BaxiController shared by every factory instance; ScrapBaxiController
 * disposes it so the next request builds a new one.
 */
using TORMEVEL.Integrations.Nets.Protocols.Baxi;
using log4net;

namespace TORMEVEL.Integrations.Nets.Protocols
{
	public class NetsBaxiControllerFactory : BaxiControllerFactory
	{
		private static volatile BaxiController _instance;

		private static readonly object SyncRoot = new object();

		public override IBaxiController GetBaxiController()
		{
			if (_instance != null)
			{
				return _instance;
			}

			lock (SyncRoot)
			{
				// Rechecked under the lock so two threads that both pass the first check create
				// only one controller.
				if (_instance == null)
				{
					_instance = new BaxiController();
				}
			}

			return _instance;
		}

		public override void ScrapBaxiController()
		{
			lock (SyncRoot)
			{
				try
				{
					_instance?.Dispose();
				}
				finally
				{
					// Cleared in finally so even a throwing Dispose lets the next call create a
					// fresh controller.
					_instance = null;
				}
			}
		}
	}
}
