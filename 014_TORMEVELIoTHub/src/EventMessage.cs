/*
 * Holds one outgoing event's payload and message metadata; Properties starts as an empty
 * dictionary, not null.
 */
using System.Collections.Generic;

namespace TORMEVEL.IoTHub
{
    public class EventMessage
    {
        public object Data { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        public string MessageId { get; set; }
        public string CorrelationId { get; set; }
        public string UserId { get; set; }
    }
}
