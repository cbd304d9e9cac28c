using System;
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>
    /// A menu item that holds other menu items, so a menu can be walked and pruned as a tree.
    /// </summary>
    public interface IMenuItemWithRelations : IMenuItem
    {
        IEnumerable<IMenuItem> GetRelatedItems();

        void RemoveRelatedItems(Func<IMenuItem, bool> predicate);
    }
}
