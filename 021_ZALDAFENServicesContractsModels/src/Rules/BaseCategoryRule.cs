/*
 * Rule that adds a list of category ids, starting empty, to the base rule fields, and appends them
 * comma-joined to the base text form.
 */
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    public abstract class BaseCategoryRule : BaseRule, IBaseCategoryRule
    {
        public List<int> CategoryIds { get; set; }

        public BaseCategoryRule()
        {
            CategoryIds = new List<int>();
        }

        public override string ToString()
        {
            return $"{base.ToString()}, CategoryIds: {ArrayAsString(CategoryIds.ToArray())}";
        }

    }
}
