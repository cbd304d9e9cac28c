/*
 * Base voucher with a string id, an external id and a creation time with offset.
 */
using System;

namespace ZALDAFEN.Services.Contracts.Models.Vouchers
{
    public class BaseVoucher : IVoucher
    {
        public string Id { get; set; }
        public string ExternalId { get; set; }
        public DateTimeOffset CreateDate { get; set; }
    }    
}
