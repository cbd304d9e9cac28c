// The commands and PaymentTerminal import these namespaces; nothing in them is used, so they are declared empty.
namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Extensions { }
namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Messages { }
