/*
 * Attribute holding one main-type string, as in the "CardCheckEmv" tag on CardCheckEmvRequest.
 */
using System;

namespace TORMEVEL.Integrations.Planet.ThreeCXml
{
    public class MainTypeAttribute : Attribute
    {
        public MainTypeAttribute(string mainType)
        {
            this.MainType = mainType;
        }

        public string MainType { get; set; }
    }
}
