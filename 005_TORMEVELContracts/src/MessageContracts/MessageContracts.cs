namespace TORMEVEL.MessageContracts
{
	// The namespace MaintenanceMessage imports; its types live in TORMEVEL.Contracts.Service.Messages.
}
