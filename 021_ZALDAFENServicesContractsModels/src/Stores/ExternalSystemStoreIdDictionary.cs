/*
 * String-to-string dictionary whose keys match ignoring case, using ordinal comparison.
 */
using System;
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Stores
{
    public class ExternalSystemStoreIdDictionary: Dictionary<string, string>
    {
        public ExternalSystemStoreIdDictionary() : base(StringComparer.OrdinalIgnoreCase) { }
    }
}
