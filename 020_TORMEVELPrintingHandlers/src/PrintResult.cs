/*
 * Carries the outcome of a print call; Success is its only field.
 */
namespace TORMEVEL.PrintingHandlers
{
    public class PrintResult
    {
        public bool Success { get; set; }
    }
}
