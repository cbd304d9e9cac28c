/*
 * Carries the PrintingHandlers.PrintResult of a failed print job in a serializable exception. The
 * second constructor also uses the result's ToString() as the exception message.
 */
using System;

namespace TORMEVEL.Exceptions
{
    [Serializable]
    public class PrintingFailedException : Exception
    {
        /// <summary>
        /// Kept only in this private field, which no member of this class reads.
        /// </summary>
        private PrintingHandlers.PrintResult printingResults;

        public PrintingFailedException(PrintingHandlers.PrintResult printingResults)
        {
            this.printingResults = printingResults;
        }

        public PrintingFailedException(PrintingHandlers.PrintResult printingResults, Exception innerException) : base(printingResults.ToString(), innerException)
        {
            this.printingResults = printingResults;
        }
    }
}
