/*
 * Describes one sub-item of an order line for data-contract serialization; nullable quantity and
 * value let either be absent.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
    public class OrderSubItem
    {
        [DataMember]
        public int? Quantity { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public double? ItemValue { get; set; }

        [DataMember]
        public NamedDouble TaxRate { get; set; }
    }
}
