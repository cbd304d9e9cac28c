/*
 * Two small store shapes: a serializable list entry with a selection flag, and a search hit
 * holding only an id and a name.
 */
using System;

namespace ZALDAFEN.Services.Contracts.Models.Stores
{
    [Serializable]
    public class StoreListItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsSelected { get; set; }
    }  

    public class StoreSearchResult
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
