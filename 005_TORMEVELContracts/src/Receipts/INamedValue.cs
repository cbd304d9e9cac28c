/*
 * Pairs a name with a typed value; internal, so visible only inside this assembly.
 */
namespace TORMEVEL.Contracts.Receipts
{
    internal interface INamedValue<T>
    {
        string Name { get; set; }
        T Value { get; set; }
    }
}
