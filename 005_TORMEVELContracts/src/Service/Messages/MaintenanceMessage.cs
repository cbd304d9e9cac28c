/*
 * Requests a MaintenanceAction, with ForceAction as a flag alongside it.
 */
using TORMEVEL.MessageContracts;

namespace TORMEVEL.Contracts.Service.Messages
{
	public class MaintenanceMessage : KioskMessageBase
	{
		public MaintenanceAction ActionRequested { get; set; }

		public bool ForceAction { get; set; }
	}
}
