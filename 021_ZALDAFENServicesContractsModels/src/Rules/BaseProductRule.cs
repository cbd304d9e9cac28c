/*
 * Rule that adds a list of product ids, starting empty, to the base rule fields, and appends them
 * comma-joined to the base text form.
 */
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    public class BaseProductRule : BaseRule, IBaseProductRule
    {
        public List<int> ProductIds { get; set; }

        public BaseProductRule()
        {
            ProductIds = new List<int>();
        }

        public override string ToString()
        {
            return $"{base.ToString()}, ProductIds: {ArrayAsString(ProductIds.ToArray())}";
        }
    }
}
