/*
 * Lets Response read and change IsOptional on either kind of field attribute, header or body.
 */
namespace TORMEVEL.Integrations.Planet.ThreeCXml
{ 
    public interface IThree3CXmlField
    {
        bool IsOptional { get; set; }
    }
}
