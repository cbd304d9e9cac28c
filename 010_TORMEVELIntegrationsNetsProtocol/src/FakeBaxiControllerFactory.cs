/*
 * Hands out the controller passed to the constructor or, if none was given, a new
 * FakeBaxiController on every call, recording the last one returned in CurrentBaxiController.
 */
using TORMEVEL.Integrations.Nets.Protocols.Baxi;

namespace TORMEVEL.Integrations.Nets.Protocols
{
	public class FakeBaxiControllerFactory : BaxiControllerFactory
	{
		public IBaxiController FixedBaxiController { get; }

		public IBaxiController CurrentBaxiController { get; set; }

		public FakeBaxiControllerFactory()
		{
		}

		public FakeBaxiControllerFactory(IBaxiController fixedBaxiController)
		{
			FixedBaxiController = fixedBaxiController;
		}

		public IBaxiController BaxiController { get; set; }

		public override IBaxiController GetBaxiController()
		{
			CurrentBaxiController = FixedBaxiController ?? new FakeBaxiController();
			return CurrentBaxiController;
		}

		public override void ScrapBaxiController()
		{
			// Disposes only the fixed controller; a fallback FakeBaxiController is never disposed
			// here.
			FixedBaxiController?.Dispose();
		}
	}
}
