/*
 * String-keyed dictionary of arbitrary object values with default key comparison.
 */
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Stores
{
    public class StoreItemData: Dictionary<string, object>
    {
        public StoreItemData(): base()
        {
        }     
    }
}
