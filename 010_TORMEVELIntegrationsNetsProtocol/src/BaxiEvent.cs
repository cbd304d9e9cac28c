/*
 * Pairs a BaxiEventTypes value with its EventArgs, both set once in the constructor.
 */
using System;
using TORMEVEL.TransactionConnector;

namespace TORMEVEL.Integrations.Nets.Protocols
{
	public class BaxiEvent
	{
		private readonly BaxiEventTypes _type;

		private readonly EventArgs _args;

		public BaxiEvent(BaxiEventTypes type, EventArgs args)
		{
			_type = type;
			_args = args;
		}

		public BaxiEventTypes Type => _type;

		public EventArgs EvArgs => _args;

		public override string ToString()
		{
			// An undefined enum value gives null from Enum.GetName, so only the class name and a
			// space print.
			return $"{GetType().Name} {Enum.GetName(typeof(BaxiEventTypes), _type)}";
		}
	}
}
