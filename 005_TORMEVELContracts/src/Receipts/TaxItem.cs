/*
 * Pairs a tax rate with the tax amount, both as named doubles.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
    public class TaxItem
    {
        [DataMember]
        public NamedDouble TaxRate { get; set; }

        [DataMember]
        public NamedDouble TaxAmount { get; set; }
    }
}
