/*
 * Renders a receipt for a placed order, or for a card transaction alone, and sends it as one raw
 * job to a Windows print spooler queue. The data flows from order and payment results into an
 * IntermediateReceipt, which XmlSerializer turns into XML. An XSLT stylesheet embedded in the
 * assembly then turns that XML into text with bracketed printer markers, and
 * PrinterControlCodeTransformer turns the text into bytes. Before and after submitting the job,
 * the code reads printer and job state through spooler handles that each helper opens and closes
 * for a single query. A PrintResult reports success only when the spooler shows the job as
 * complete, or as no longer queued, within the configured timeout.
 */
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Receipts;
using TORMEVEL.OrderHandlers;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.PrintingHandlers.PrinterControlCodeTransformers;
using TORMEVEL.TransactionConnector;
using ZALDAFEN.Services.Core.Tools.Extensions;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using Vanara.PInvoke;
using static Vanara.PInvoke.WinSpool;

namespace TORMEVEL.PrintingHandlers
{
    /// <summary>
    /// Holds the kiosk and printer settings given at construction and reads them on every print
    /// call; each print call does its own spooler work synchronously on the calling thread.
    /// </summary>
    public class WindowsPrintSpoolerPrintingHandler : IPrintingHandler
    {
        private readonly DesiredKioskSettings _kioskSettings;
        private TransactionCancellationToken _transactionCancellationToken;
        private TransactionSocketConnector _transactionSocketConnector;

        /// <summary>
        /// Serves two purposes: its simple name is the prefix of every template resource name, and
        /// its manifest resources hold the XSLT files.
        /// </summary>
        private readonly Assembly _executingAssembly;

        /// <summary>
        /// Supplies the queue name, the encoding name, the control-code transformer selection, the
        /// paper-cut override and the job wait timeout in milliseconds used by both print paths.
        /// </summary>
        private readonly DesiredKioskSettings.PrinterSettings _printerSettings;

        private static readonly ILog Log =
            LogManager.GetLogger(typeof(WindowsPrintSpoolerPrintingHandler));

        /// <summary>
        /// Stores the references as given; nothing is validated or opened here, so a bad queue name
        /// only shows up when printing.
        /// </summary>
        public WindowsPrintSpoolerPrintingHandler(
            TransactionSocketConnector transactionSocketConnector,
            TransactionCancellationToken transactionCancellationToken,
            DesiredKioskSettings desiredKioskSettings,
            Assembly executingAssembly,
            DesiredKioskSettings.PrinterSettings printerSettings)
        {
            _transactionSocketConnector = transactionSocketConnector;
            _transactionCancellationToken = transactionCancellationToken;
            _kioskSettings = desiredKioskSettings;
            _executingAssembly = executingAssembly;
            _printerSettings = printerSettings;
        }

        /// <summary>
        /// Has nothing to release, because every spooler handle is opened and closed inside the
        /// method that uses it.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Selects a template from region, target, culture and receipt type, renders the order
        /// receipt, converts it to bytes (or takes override bytes), and prints it only if the
        /// printer status looks usable. It then blocks until the job ends or the timeout passes.
        /// Exceptions from template lookup, serialization, transform or the receipt builders reach
        /// the caller, while printer problems come back as Success false.
        /// </summary>
        public PrintResult PrintReceipt(PlaceOrderRequest placeOrderRequest, PlaceOrderResult placeOrderResult,
            PaymentReservationResult paymentResult, PrintingTarget target, string receiptType)
        {
            Log.Debug($"PrintReceipt PrintingRegion: {_kioskSettings.PrintingRegion}, PrintingTarget: {target}, ReceiptType: {receiptType}");

            // Any PrintingTarget other than Kiosk or Restaurant keeps this Kiosk default, so it
            // picks the Kiosk template folder.
            var receiptTarget = ReceiptTarget.Kiosk;
            switch (target)
            {
                case PrintingTarget.Kiosk:
                    receiptTarget = ReceiptTarget.Kiosk;
                    break;

                case PrintingTarget.Restaurant:
                    receiptTarget = ReceiptTarget.Restaurant;
                    break;
            }

            // Resource-name segments use underscores, so for example "sv-SE" becomes "sv_SE".
            var cultureCode = _kioskSettings.CultureCode.Replace("-", "_");

            // With the current culture's TextInfo, "sweden" becomes "Sweden"; a value written
            // entirely in capitals is left as it is, so the setting must match the folder's
            // casing.
            var printingRegionFirstCharUppery = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(_kioskSettings.PrintingRegion);

            // For example, an assembly named X with region "Sweden", target Kiosk, culture sv_SE
            // and type "OrderReceipt" gives
            // "X.PrintingTemplates.Sweden.Kiosk.sv_SE.OrderReceipt.xsl". It must match an embedded
            // resource exactly, or GetResourceAsString throws.
            var xsltTemplateResourceName =
                $"{_executingAssembly.GetName().Name}.PrintingTemplates.{printingRegionFirstCharUppery}.{receiptTarget}.{cultureCode}.{receiptType}.xsl";

            Log.Debug($"PrintReceipt PrinterName: {_printerSettings.PrinterQueueName}, Encoding: {_printerSettings.Encoding}, CultureCode: {cultureCode}, ReceiptType: {receiptType}, ReceiptTarget: {receiptTarget}, PrintingRegion: {_kioskSettings.PrintingRegion}");

            var xsltTemplateString =
                GetResourceAsString(_executingAssembly, xsltTemplateResourceName);

            // This is the document name the spooler lists for the job; it is not part of the
            // printed bytes.
            var receiptDataName =
                $"{target} - {_kioskSettings.KioskId} - CheckNumber: {placeOrderResult.CheckNumber}";

            var intermediateReceipt = GetIntermediateReceipt(placeOrderRequest, placeOrderResult, paymentResult);

            var serializeReceipt = XmlSerialize(intermediateReceipt);

            var receiptData = Transform(serializeReceipt, xsltTemplateString);

            // The template decides between full and partial cuts; this setting rewrites every
            // marker of the other kind before byte conversion. Any value other than "Full" or
            // "Partial" leaves the template's choice unchanged.
            switch (_printerSettings.PaperCutOverride)
            {
                case "Full":
                    receiptData = receiptData.Replace("[Paper-cut:partial]", "[Paper-cut:full]");
                    break;
                case "Partial":
                    receiptData = receiptData.Replace("[Paper-cut:full]", "[Paper-cut:partial]");
                    break;
            }

            Log.Debug("Receipt to print:\n " + receiptData);
            byte[] receiptDataAsBytes;
            // When this app setting holds text, those hex bytes are sent in place of the rendered
            // receipt, though the receipt is still built and logged above. For example, "0A FF"
            // becomes "0AFF" and then the bytes 0x0A, 0xFF. The digit count must be even, because
            // an odd count makes the last Substring call throw.
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["TORMEVEL.ReceiptDataOverride"]))
            {
                // The encoding name comes from settings, and Encoding.GetEncoding throws if that
                // name or code page is unknown to the runtime.
                receiptDataAsBytes = PrinterControlCodeTransformer.Transform(
                    _printerSettings.PrinterControlCode,
                    source: receiptData,
                    encoding: Encoding.GetEncoding(_printerSettings.Encoding));
            }
            else
            {
                Log.Debug("Using data from setting TORMEVEL.ReceiptDataOverride setting instead of printer+receipt!");
                var overrideHex = ConfigurationManager.AppSettings["TORMEVEL.ReceiptDataOverride"];
                overrideHex = overrideHex.Replace(" ", string.Empty);
                receiptDataAsBytes = new byte[overrideHex.Length / 2];
                for (var i = 0; i < overrideHex.Length; i += 2)
                    receiptDataAsBytes[i / 2] = Convert.ToByte(overrideHex.Substring(i, 2), 16);
            }
            // Success starts false and is set true only on the single completed-job path below.
            var printResult = new PrintResult {
                Success = false
            };

            // If the status cannot be read, the result is null, and IsPrinterOk treats that as
            // printable.
            var printerStatus = GetPrinterStatus(_printerSettings.PrinterQueueName);
            if (IsPrinterOk(printerStatus))
            {
                // jobId is null only when the queue could not be opened; otherwise the value from
                // StartDocPrinter is returned and polled below.
                var jobId = SendToPrinter(
                        receiptData: receiptDataAsBytes,
                        documentName: receiptDataName,
                        localPrinterName: _printerSettings.PrinterQueueName);

                if (jobId != null)
                {
                    var jobStatus = WaitForPrinterJobToCompleteOrError(
                        jobId: jobId.Value,
                        localPrinterName: _printerSettings.PrinterQueueName,
                        timeout: _printerSettings.TimeoutPrinting);

                    // This tests for exact equality, so a final status of PRINTED or ERROR, or
                    // COMPLETE combined with other bits, goes to the error branch.
                    if ((jobStatus != null) && jobStatus.Value == JOB_STATUS.JOB_STATUS_COMPLETE)
                    {
                        Log.Debug("Printing Job Complete.");
                        printResult.Success = true;
                    }
                    else if (jobStatus == null)
                    {
                        Log.Warn("Printing Job Timeout.");
                    }
                    else
                    {
                        Log.Warn("Printing Job Error.");
                    }
                }
            }
            else
            {
                Log.Warn("Printer Status Error or Not Ready.");
            }

            return printResult;
        }

        /// <summary>
        /// Allows printing when the status is unknown (null), when no status bits are set (0), or
        /// when the status is exactly WAITING or PRINTING. Because each test compares the whole
        /// value, PRINTING combined with any other bit gives false.
        /// </summary>
        private bool IsPrinterOk(PRINTER_STATUS? printerStatus)
        {
            if (printerStatus == null)
            {
                // No Status, Dont know what to say ...
                return true;
            }
            if ((printerStatus == PRINTER_STATUS.PRINTER_STATUS_WAITING) ||
                (printerStatus == PRINTER_STATUS.PRINTER_STATUS_PRINTING) ||
                (printerStatus == 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prints the card terminal's receipt text through a fixed Swedish Kiosk template, without
        /// order data. The terminal text is inserted into the rendered output afterwards. The
        /// status check and the completion check here use bitwise flag tests, unlike PrintReceipt.
        /// </summary>
        public PrintResult PrintTransactionReceipt(PaymentReservationResult paymentResult)
        {
            Log.Debug($"PrintTransactionReceipt PrintingRegion: {_kioskSettings.PrintingRegion}");
            // Without terminal text there is nothing to print, so this returns before any template
            // or spooler work.
            if (string.IsNullOrEmpty(paymentResult.TransactionReceipt))
            {
                Log.Error("TransactionReceipt is null or empty. No printing possible");
                return new PrintResult { Success = false };
            }

            // This value appears only in the log line below; the template path ignores the kiosk
            // culture.
            var cultureCode = _kioskSettings.CultureCode.Replace("-", "_");
            var receiptTarget = ReceiptTarget.Kiosk;

            // The region, culture and receipt-type segments are fixed, so only the assembly name
            // varies; the resource must still exist in the assembly.
            var xsltTemplateResourceName =
                $"{_executingAssembly.GetName().Name}.PrintingTemplates.Sweden.{receiptTarget}.sv_SE.TransactionReceipt.xsl";

            Log.Debug($"PrintTransactionReceipt PrinterName: {_printerSettings.PrinterQueueName}, Encoding: {_printerSettings.Encoding}, CultureCode: {cultureCode}, PrintingRegion: {_kioskSettings.PrintingRegion}");

            var xsltTemplateString =
                GetResourceAsString(_executingAssembly, xsltTemplateResourceName);

            var receiptDataName =
                $"TransactionReceipt - {_kioskSettings.KioskId}";

            // The payment-only overload fills header, footer, end notes, customer info and card
            // data, and leaves OrderInfo empty.
            var intermediateReceipt = GetIntermediateReceipt(paymentResult);

            var serializeReceipt = XmlSerialize(intermediateReceipt);

            var receiptData = Transform(serializeReceipt, xsltTemplateString);

            switch (_printerSettings.PaperCutOverride)
            {
                case "Full":
                    receiptData = receiptData.Replace("[Paper-cut:partial]", "[Paper-cut:full]");
                    break;
                case "Partial":
                    receiptData = receiptData.Replace("[Paper-cut:full]", "[Paper-cut:partial]");
                    break;
            }
            // HACK to get text or receiptdata to print
            receiptData = receiptData.Replace("[transactionReceiptText]", paymentResult.TransactionReceipt);

            Log.Debug("Receipt to print:\n " + receiptData);

            var receiptDataAsBytes = PrinterControlCodeTransformer.Transform(
                _printerSettings.PrinterControlCode,
                source: receiptData,
                encoding: Encoding.GetEncoding(_printerSettings.Encoding));

            var printResult = new PrintResult { Success = false };

            var printerStatus = GetPrinterStatus(_printerSettings.PrinterQueueName);
            // Here an unknown (null) status refuses printing. The WAITING and PRINTING bits are
            // tested by mask, so for example PRINTING combined with another bit still passes,
            // while a status with neither bit and not 0 fails.
            if (printerStatus != null &&
                ((printerStatus & PRINTER_STATUS.PRINTER_STATUS_WAITING) == PRINTER_STATUS.PRINTER_STATUS_WAITING ||
                    (printerStatus & PRINTER_STATUS.PRINTER_STATUS_PRINTING) == PRINTER_STATUS.PRINTER_STATUS_PRINTING ||
                    printerStatus.Value == 0))
            {
                var jobId = SendToPrinter(
                        receiptData: receiptDataAsBytes,
                        documentName: receiptDataName,
                        localPrinterName: _printerSettings.PrinterQueueName);

                if (jobId != null)
                {
                    var jobStatus = WaitForPrinterJobToCompleteOrError(
                        jobId: jobId.Value,
                        localPrinterName: _printerSettings.PrinterQueueName,
                        timeout: _printerSettings.TimeoutPrinting);

                    // On timeout jobStatus is null, the masked value is null and does not equal
                    // COMPLETE, so control reaches the null branch. PRINTED without the COMPLETE
                    // bit is treated as an error.
                    if ((jobStatus & JOB_STATUS.JOB_STATUS_COMPLETE) == JOB_STATUS.JOB_STATUS_COMPLETE)
                    {
                        Log.Debug("Printing Job Complete.");

                        printResult.Success = true;
                    }
                    else if (jobStatus == null)
                    {
                        Log.Warn("Printing Job Timeout.");
                    }
                    else 
                    {
                        Log.Warn("Printing Job Error.");
                    }
                }
            }
            else
            {
                Log.Warn("Printer Status Error or Not Ready.");
                // The raw flag value is logged only when a status was read, to show which bits
                // blocked printing.
                if (printerStatus != null)
                {
                    Log.Debug($"Printer Status: {printerStatus}");
                }
            }

            return printResult;
        }

        /// <summary>
        /// Reads an embedded resource as text, detecting the encoding from a BOM and otherwise
        /// using UTF-8. A missing name gives a null stream, and the StreamReader constructor then
        /// throws ArgumentNullException.
        /// </summary>
        private static string GetResourceAsString(
            Assembly assembly, string resource)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Submits the bytes as a single-page document of type RAW, so the spooler passes them to
        /// the printer port without rendering. It returns the StartDocPrinter result as the job id,
        /// or null when OpenPrinter failed. Write failures are only logged, and the id is still
        /// returned.
        /// </summary>
        private int? SendToPrinter(byte[] receiptData, string documentName, string localPrinterName)
        {
            int? jobId = null;
            if (OpenPrinter(localPrinterName, out var hPrinter, new PRINTER_DEFAULTS()))
            {
                var documentInfo = new DOC_INFO_1
                {
                    pDatatype = "RAW",
                    pDocName = documentName
                };
                // StartDocPrinter returns 0 on failure and the new job identifier on success; both
                // values are kept in jobId.
                jobId = (int)StartDocPrinter(hPrinter, Level: 1, pDocInfo: ref documentInfo);

                if (jobId > 0)
                {
                    bool success = false;
                    // The data is written only inside an open page, and EndPagePrinter runs only
                    // if StartPagePrinter succeeded.
                    if (StartPagePrinter(hPrinter))
                    {
                        success = WritePrinter(hPrinter, receiptData, receiptData.Length,
                            pcWritten: out var dwBytesWritten);

                        EndPagePrinter(hPrinter);
                    }

                    // This runs whenever the document was started, including after a failed page
                    // or write, so the job is closed in the queue and not left open.
                    EndDocPrinter(hPrinter);
                    if (!success)
                    {
                        var error = Marshal.GetLastWin32Error();
                        Log.Warn($"LastWin32Error: {error}, Printer: {localPrinterName}, JobId: {jobId}");
                    }

                }
                else
                {
                    Log.Warn($"StartDocPrinter failed for printer: {localPrinterName}, JobId: {jobId}");
                }

                // The local wrapper closes the handle and swallows errors, so cleanup cannot throw
                // out of this method.
                ClosePrinter(hPrinter);
            }
            else
            {
                Log.Warn($"OpenPrinter failed for printer: {localPrinterName}, JobId: {jobId}");
                // Close is attempted even after a failed open; the wrapper catches anything this
                // raises.
                ClosePrinter(hPrinter);
            }
            return jobId;
        }

        /// <summary>
        /// Polls the job through SpinWait.SpinUntil until the predicate returns true or timeout
        /// milliseconds pass. Each poll opens the queue and lists all of its jobs. It returns the
        /// final status, COMPLETE when the job has left the queue, or null on timeout.
        /// </summary>
        private JOB_STATUS? WaitForPrinterJobToCompleteOrError(int jobId, string localPrinterName, int timeout)
        {
            JOB_STATUS? lastStatus = null;

            var success = SpinWait.SpinUntil(() =>
            {
                // If this function refuses to quit, then ...  check internal printers and check printer port acces checks !!!
                // we can check the running printer jobid,status - if the jobid dont match then we can quit !!
                // basically we check from jobspooler, printjobid and printstatus

                var jobStatus = GetPrinterJobStatus(jobId, localPrinterName);
                // These three states end the wait, but only as exact values; a status that
                // combines one of them with other bits keeps the loop polling.
                if ((jobStatus == JOB_STATUS.JOB_STATUS_ERROR)
                    || (jobStatus == JOB_STATUS.JOB_STATUS_PRINTED)
                    || (jobStatus == JOB_STATUS.JOB_STATUS_COMPLETE))
                {
                    lastStatus = jobStatus;
                    return true;
                }
                else if ((jobStatus == 0) && (!DoesPrinterJobExists(jobId, localPrinterName)))
                {
                    lastStatus = JOB_STATUS.JOB_STATUS_COMPLETE;
                    return true;
                }
                else if ((jobStatus != null) && (jobStatus != 0))
                {
                    lastStatus = jobStatus; //report last state forward - only reported to log ; but may be useful if only a SpinWait Timeout occures.
                }
                return false;
            }, timeout);

            // Success is false only when SpinUntil ran out of time, so the Timeout field in the
            // log is the negation of that result.
            Log.Debug($"JobId: {jobId}, Status: {lastStatus}, Timeout: {(!success)}");
            if (success)
            {
                return lastStatus;
            }
            else
            {
                Log.Warn($"WaitForPrinterJobToCompleteOrError timeout, printer: {localPrinterName}, JobId: {jobId}");
                return null; //Timeout
            }
        }

        /// <summary>
        /// Returns the Status field of PRINTER_INFO_2 (0 means no status bits set), or null if the
        /// queue cannot be opened. The handle is closed before returning in both cases.
        /// </summary>
        private PRINTER_STATUS? GetPrinterStatus(string localPrinterName)
        {
            if (OpenPrinter(localPrinterName, out var hPrinter, new PRINTER_DEFAULTS()))
            {
                var printerInfo = GetPrinter<PRINTER_INFO_2>(hPrinter);
                ClosePrinter(hPrinter);

                return printerInfo.Status;
            }

            Log.Warn($"OpenPrinter or GetPrinter failed for printer: {localPrinterName}");
            ClosePrinter(hPrinter);
            return null;
        }

        /// <summary>
        /// Enumerates every job on the queue and takes the one with a matching id. JOB_INFO_2 is a
        /// struct, so a missing job yields a default entry with Status 0, not null. Null is
        /// returned only when the queue cannot be opened.
        /// </summary>
        private JOB_STATUS? GetPrinterJobStatus(int jobId, string localPrinterName)
        {
            if (OpenPrinter(localPrinterName, out var hPrinter, new PRINTER_DEFAULTS()))
            {
                var printerJobs = EnumJobs<JOB_INFO_2>(hPrinter, FirstJob: 0, NoJobs: uint.MaxValue);
                ClosePrinter(hPrinter);

                var job = printerJobs.FirstOrDefault((j) => j.JobId == jobId);
                // A job that is no longer listed reads as 0 here, and the wait loop relies on that
                // value.
                return job.Status;
            }

            Log.Warn($"OpenPrinter or EnumJobs failed for printer: {localPrinterName}");
            ClosePrinter(hPrinter);
            return null;
        }

        /// <summary>
        /// Closes a spooler handle in three steps inside one try block. Any exception is logged at
        /// two levels and not rethrown, so callers can close handles from failed opens without
        /// guarding.
        /// </summary>
        private void ClosePrinter(SafeHPRINTER hPrinter)
        {
            try
            {
                hPrinter.ReleaseOwnership();
                hPrinter.Close();
                WinSpool.ClosePrinter(hPrinter);
            }
            catch (Exception exc)
            {
                Log.Debug("ClosePrinter Exception " + exc.Message);
                Log.Warn($"ClosePrinter failed.");
            }

        }
        /// <summary>
        /// Reports whether a job with this id is still listed. A missing job gives a default struct
        /// whose JobId is 0, so the comparison fails. An open failure returns false.
        /// </summary>
        private bool DoesPrinterJobExists(int jobId, string localPrinterName)
        {
            if (OpenPrinter(localPrinterName, out var hPrinter, new PRINTER_DEFAULTS()))
            {
                var printerJobs = EnumJobs<JOB_INFO_2>(hPrinter, FirstJob: 0, NoJobs: uint.MaxValue);
                ClosePrinter(hPrinter);

                var job = printerJobs.FirstOrDefault((j) => j.JobId == jobId);
                return ((job.JobId) == jobId);
            }

            Log.Warn($"OpenPrinter or EnumJobs failed for printer: {localPrinterName}, JobId: {jobId}");
            ClosePrinter(hPrinter);
            return false;
        }

        /// <summary>
        /// Serializes by the runtime type of the object. Writing to a StringWriter makes the XML
        /// declaration state UTF-16, which LoadXml accepts because it parses the string directly.
        /// </summary>
        private string XmlSerialize(object receipt)
        {
            var xsSubmit = new XmlSerializer(receipt.GetType());

            string xml;
            using (var sww = new StringWriter())
            {
                xsSubmit.Serialize(sww, receipt);
                xml = sww.ToString();
            }

            return xml;
        }

        /// <summary>
        /// Compiles the stylesheet from text on every call and runs it over the serialized receipt
        /// with no arguments. The output is written to memory, rewound to the start and read back
        /// as a string. The output encoding follows the stylesheet's xsl:output, and the reader
        /// detects it by BOM or otherwise assumes UTF-8.
        /// </summary>
        private string Transform(string xmlString, string xslTemplateString)
        {
            var inputDoc = new XmlDocument();
            inputDoc.LoadXml(xmlString);

            var xslCompiledTransform = new XslCompiledTransform();

            using (var sr = new StringReader(xslTemplateString))
            using (var xmlReader = XmlReader.Create(sr))
            {
                xslCompiledTransform.Load(xmlReader);
            }

            var memoryStream = new MemoryStream();
            xslCompiledTransform.Transform(inputDoc, null, memoryStream);

            // Without rewinding, ReadToEnd would start after the written output and return an
            // empty string.
            memoryStream.Position = 0;
            var transformedXml = new StreamReader(memoryStream).ReadToEnd();

            return transformedXml;
        }

        /// <summary>
        /// Works like the string overload, except the stylesheet is compiled from a file path, so
        /// relative includes resolve against that file's location.
        /// </summary>
        private string Transform(string xmlString, FileInfo xslTemplateFile)
        {
            var inputDoc = new XmlDocument();
            inputDoc.LoadXml(xmlString);

            var xslCompiledTransform = new XslCompiledTransform();
            xslCompiledTransform.Load(xslTemplateFile.FullName);

            var memoryStream = new MemoryStream();
            xslCompiledTransform.Transform(inputDoc, null, memoryStream);

            memoryStream.Position = 0;
            var transformedXml = new StreamReader(memoryStream).ReadToEnd();

            return transformedXml;
        }

        /// <summary>
        /// Builds the receipt model for the transaction-only print: configured text areas plus card
        /// data, with OrderInfo and Greeting left empty. paymentResult must be non-null and carry a
        /// PaymentAuthDateTime, because TotalAmount is read without a null check and ParseExact
        /// throws on null.
        /// </summary>
        private IntermediateReceipt GetIntermediateReceipt(PaymentReservationResult paymentResult)
        {
            var intermediateReceipt = new IntermediateReceipt
            {
                Header = new TextArea(),
                CustomerInfo = new TextArea(),
                EndNotes = new TextArea(),
                Footer = new TextArea(),
                Greeting = new TextArea(),
                OrderInfo = new OrderInfo(),
                PaymentInfo = new PaypalPaymentInfo()
            };

            // Each text area starts with a visible placeholder row, and a configured JSON string
            // array replaces it. For example, the JSON array ["Row 1","Row 2"] gives two rows.
            // Invalid JSON throws, and the JSON literal null leaves TextRows null.
            var header = new List<string> { "*** HEADER NOT CONFIGURED ***" };
            intermediateReceipt.Header.TextRows = header;
            if (_kioskSettings.ReceiptSettings != null)
                if (_kioskSettings.ReceiptSettings.Header != null)
                {
                    intermediateReceipt.Header.TextRows =
                        JsonConvert.DeserializeObject<List<string>>(_kioskSettings.ReceiptSettings.Header);
                }

            var footer = new List<string> { "*** FOOTER NOT CONFIGURED ***" };
            intermediateReceipt.Footer.TextRows = footer;
            if (_kioskSettings.ReceiptSettings != null)
                if (_kioskSettings.ReceiptSettings.Footer != null)
                {
                    intermediateReceipt.Footer.TextRows =
                        JsonConvert.DeserializeObject<List<string>>(_kioskSettings.ReceiptSettings.Footer);
                }

            // EndNotes is replaced with a new TextArea here, which has the same effect as the one
            // from the initializer.
            intermediateReceipt.EndNotes = new TextArea();
            intermediateReceipt.EndNotes.TextRows = new List<string> { "*** ENDNOTES NOT CONFIGURED ***" };
            if (_kioskSettings.ReceiptSettings != null)
                if (_kioskSettings.ReceiptSettings.EndNotes != null)
                {
                    intermediateReceipt.EndNotes.TextRows =
                        JsonConvert.DeserializeObject<List<string>>(_kioskSettings.ReceiptSettings.EndNotes);
                }

            var customerInfo = new List<string>() { "*** CUSTOMERINFO NOT CONFIGURED ***" };
            intermediateReceipt.CustomerInfo.TextRows = customerInfo;
            if (_kioskSettings.ReceiptSettings != null)
                if (_kioskSettings.ReceiptSettings.CustomerInfo != null)
                {
                    intermediateReceipt.CustomerInfo.TextRows =
                        JsonConvert.DeserializeObject<List<string>>(_kioskSettings.ReceiptSettings.CustomerInfo);
                }

            // The PaypalPaymentInfo from the initializer is discarded and replaced by card fields.
            // The Name values are the labels the template can print, and default leaves a label
            // null. PaymentAuthDateTime must be exactly 14 digits in the form year, month, day,
            // hour, minute, second.
            intermediateReceipt.PaymentInfo = new CardPaymentInfo
            {
                Aid = new NamedString { Name = "AID", Value = paymentResult?.Aid },
                CardIssuerName = new NamedString { Name = default, Value = paymentResult?.CardIssuer },
                CardNumber = new NamedString { Name = default, Value = paymentResult?.MaskedCardNumber },
                ChargedAmount = new NamedDouble
                {
                    Name = "Auth#",
                    Value = (double)paymentResult.TotalAmount
                },
                PaymentCompleted = new NamedDateTime
                {
                    Name = default,
                    Value = DateTime.ParseExact(paymentResult?.PaymentAuthDateTime, "yyyyMMddHHmmss",
                        CultureInfo.InvariantCulture)
                },
                RefNumber = new NamedString { Name = "REF", Value = paymentResult?.TransactionReference },
                SiteId = new NamedString { Name = default, Value = paymentResult?.SiteId },
                Tcc = new NamedString { Name = "TCC", Value = paymentResult?.Tcc },
                TerminalId = new NamedString { Name = "TERM.ID", Value = paymentResult?.TerminalId },

                Tsi = new NamedString { Name = "TSI", Value = paymentResult?.Tsi },
                Tvr = new NamedString { Name = "TVR", Value = paymentResult?.Tvr },
                ResponseCode = new NamedString { Name = "RESP", Value = paymentResult?.ResponseCode },
                VerificationMethod = new NamedString { Name = default, Value = GenerateCardVerificationMethodString(paymentResult?.VerificationMethod, paymentResult?.CardEntryMode)},
                StoreId = new NamedString { Name = "BUTIKSNR", Value = _kioskSettings.StoreId.ToString() }
            };

            return intermediateReceipt;
        }

        /// <summary>
        /// Builds the full order receipt model: the same text areas and card data as the
        /// payment-only overload, plus OrderInfo from the order request and result. It throws
        /// before filling OrderInfo when the result carries no VAT lines.
        /// </summary>
        private IntermediateReceipt GetIntermediateReceipt(
            PlaceOrderRequest placeOrderRequest,
            PlaceOrderResult placeOrderResult,
            PaymentReservationResult paymentResult)
        {
            var intermediateReceipt = new IntermediateReceipt
            {
                Header = new TextArea(),
                CustomerInfo = new TextArea(),
                EndNotes = new TextArea(),
                Footer = new TextArea(),
                Greeting = new TextArea(),
                OrderInfo = new OrderInfo(),
                PaymentInfo = new PaypalPaymentInfo()
            };

            var header = new List<string> { "*** HEADER NOT CONFIGURED ***" };
            intermediateReceipt.Header.TextRows = header;
            if (_kioskSettings.ReceiptSettings != null)
                if (_kioskSettings.ReceiptSettings.Header != null)
                {
                    intermediateReceipt.Header.TextRows =
                        JsonConvert.DeserializeObject<List<string>>(_kioskSettings.ReceiptSettings.Header);
                }

            var footer = new List<string> { "*** FOOTER NOT CONFIGURED ***" };
            intermediateReceipt.Footer.TextRows = footer;
            if (_kioskSettings.ReceiptSettings != null)
                if (_kioskSettings.ReceiptSettings.Footer != null)
                {
                    intermediateReceipt.Footer.TextRows =
                        JsonConvert.DeserializeObject<List<string>>(_kioskSettings.ReceiptSettings.Footer);
                }

            intermediateReceipt.EndNotes = new TextArea();
            intermediateReceipt.EndNotes.TextRows = new List<string> { "*** ENDNOTES NOT CONFIGURED ***" };
            if (_kioskSettings.ReceiptSettings != null)
                if (_kioskSettings.ReceiptSettings.EndNotes != null)
                {
                    intermediateReceipt.EndNotes.TextRows =
                        JsonConvert.DeserializeObject<List<string>>(_kioskSettings.ReceiptSettings.EndNotes);
                }

            var customerInfo = new List<string> { "*** CUSTOMERINFO NOT CONFIGURED ***" };
            intermediateReceipt.CustomerInfo.TextRows = customerInfo;
            if (_kioskSettings.ReceiptSettings != null)
                if (_kioskSettings.ReceiptSettings.CustomerInfo != null)
                {
                    intermediateReceipt.CustomerInfo.TextRows =
                        JsonConvert.DeserializeObject<List<string>>(_kioskSettings.ReceiptSettings.CustomerInfo);
                }

            // The parse ignores case; a null or unknown menuType leaves orderType at its default
            // value and does not throw.
            Enum.TryParse(placeOrderRequest?.order?.menuType, true, out OrderType orderType);
            
            // This check also covers missing OrderReceiptData or TotalPrice, so the later code can
            // dereference both without null checks.
            if ((placeOrderResult?.OrderReceiptData?.TotalPrice?.Vat?.Any() ?? false) == false)
            {
                throw new Exception("Could not find any VAT information in the receipt data");
            }

            // The UI culture wins, then the menu culture, then the kiosk culture, then "sv-SE".
            // For example, a null uICultureCode with menuCultureCode "nb-NO" gives "nb-NO".
            // placeOrderRequest.order must be non-null, because it is accessed without a null
            // check.
            var cultureCode = ( placeOrderRequest.order.uICultureCode ?? placeOrderRequest.order.menuCultureCode ) ?? _kioskSettings.CultureCode ?? "sv-SE";
            
            intermediateReceipt.OrderInfo = FillOrderInfo(placeOrderRequest, placeOrderResult, orderType, cultureCode);

            intermediateReceipt.PaymentInfo = new CardPaymentInfo
            {
                Aid = new NamedString { Name = "AID", Value = paymentResult?.Aid },
                CardIssuerName = new NamedString { Name = default, Value = paymentResult?.CardIssuer },
                CardNumber = new NamedString { Name = default, Value = paymentResult?.MaskedCardNumber },
                ChargedAmount = new NamedDouble
                {
                    Name = "Auth#",
                    Value = (double)paymentResult.TotalAmount
                },
                PaymentCompleted = new NamedDateTime
                {
                    Name = default,
                    Value = DateTime.ParseExact(paymentResult?.PaymentAuthDateTime, "yyyyMMddHHmmss",
                        CultureInfo.InvariantCulture)
                },
                RefNumber = new NamedString { Name = "REF", Value = paymentResult?.TransactionReference },
                SiteId = new NamedString { Name = default, Value = paymentResult?.SiteId },
                Tcc = new NamedString { Name = "TCC", Value = paymentResult?.Tcc },
                TerminalId = new NamedString { Name = "TERM.ID", Value = paymentResult?.TerminalId },

                Tsi = new NamedString { Name = "TSI", Value = paymentResult?.Tsi },
                Tvr = new NamedString { Name = "TVR", Value = paymentResult?.Tvr },
                ResponseCode = new NamedString { Name = "RESP", Value = paymentResult?.ResponseCode },
                VerificationMethod = new NamedString { Name = default, Value = GenerateCardVerificationMethodString(paymentResult?.VerificationMethod, paymentResult?.CardEntryMode)},
                StoreId = new NamedString { Name = "BUTIKSNR", Value = _kioskSettings.StoreId.ToString() }
            };

            return intermediateReceipt;
        }

        /// <summary>
        /// Selects the receipt labels by culture code, ignoring case. Every branch fills the same
        /// fields: a local timestamp with unspecified kind, eat-in versus take-away text, the check
        /// number, VAT lines, net and gross totals, and order lines. int.Parse requires CheckNumber
        /// to be a plain integer string and throws otherwise.
        /// </summary>
        private OrderInfo FillOrderInfo(PlaceOrderRequest placeOrderRequest, PlaceOrderResult placeOrderResult, OrderType orderType, string cultureCode)
        {
            if (cultureCode.Equals("nb-NO", StringComparison.InvariantCultureIgnoreCase))
            {
                return new OrderInfo
                {
                    OrderCompleted = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType
                    {
                        Name = default,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false) ? "SPIS HER" : "TA MED",
                        Type = orderType
                    },
                    OrderNumber = new NamedInt { Name = "Notanummer", Value = int.Parse(placeOrderResult.CheckNumber) },
                    TaxItems = getTaxItemsFromPlaceOrderResult(placeOrderResult, cultureCode, "Moms"),
                    NetAmount = new NamedDouble { Name = "Netto", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderValue = new NamedDouble { Name = "Subtotal", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderItems = GetOrderReceiptData(placeOrderResult)
                };
            }
            else if (cultureCode.Equals("en-GB", StringComparison.InvariantCultureIgnoreCase) ||
                     cultureCode.Equals("en-US", StringComparison.InvariantCultureIgnoreCase))
            {
                // English branch for both en-GB and en-US, labelling tax as "VAT".
                return new OrderInfo
                {
                    OrderCompleted = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType
                    {
                        Name = default,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false) ? "EAT IN" : "TAKE AWAY",
                        Type = orderType
                    },
                    OrderNumber =
                    new NamedInt { Name = "Check number", Value = int.Parse(placeOrderResult.CheckNumber) },
                    TaxItems = getTaxItemsFromPlaceOrderResult(placeOrderResult, cultureCode, "VAT"),
                    NetAmount = new NamedDouble { Name = "Net", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderValue = new NamedDouble { Name = "Subtotal", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderItems = GetOrderReceiptData(placeOrderResult)
                };
            }
            else if (cultureCode.Equals("pl-PL", StringComparison.InvariantCultureIgnoreCase))
            {
                // Polish branch; it supplies its own order-number and total labels.
                return new OrderInfo
                {
                    OrderCompleted = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType
                    {
                        Name = default,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false) ? "NA MIEJSCU" : "NA WYNOS",
                        Type = orderType
                    },
                    OrderNumber =
                    new NamedInt { Name = "Numer Zamowiena", Value = int.Parse(placeOrderResult.CheckNumber) },
                    TaxItems = getTaxItemsFromPlaceOrderResult(placeOrderResult, cultureCode, "ANVÄNDS EJ"),
                    NetAmount = new NamedDouble { Name = "ANVÄNDS EJ", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderValue = new NamedDouble { Name = "Sprzedaz PLN", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderItems = GetOrderReceiptData(placeOrderResult)
                };
            }
            else if (cultureCode.Equals("da-DK", StringComparison.InvariantCultureIgnoreCase))
            {
                return new OrderInfo
                {
                    OrderCompleted = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType
                    {
                        Name = default,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false) ? "SPIS HER" : "TA MED",
                        Type = orderType
                    },
                    OrderNumber =
                    new NamedInt {Name = "Notanummer", Value = int.Parse(placeOrderResult.CheckNumber)},
                    TaxItems = getTaxItemsFromPlaceOrderResult(placeOrderResult, cultureCode, "Moms"),
                    NetAmount = new NamedDouble { Name = "Netto", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderValue = new NamedDouble { Name = "Subtotal", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderItems = GetOrderReceiptData(placeOrderResult)
                };
            }
            else
            {
                // Fallback for every other culture code, including "sv-SE" and any unrecognized
                // value.
                return new OrderInfo
                {
                    OrderCompleted = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType
                    {
                        Name = default,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false) ? "ÄTA HÄR" : "TA MED",
                        Type = orderType
                    },
                    OrderNumber =
                    new NamedInt { Name = "Notanummer", Value = int.Parse(placeOrderResult.CheckNumber) },
                    TaxItems = getTaxItemsFromPlaceOrderResult(placeOrderResult, cultureCode, "Moms"), 
                    NetAmount = new NamedDouble { Name = "Netto", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderValue = new NamedDouble { Name = "Subtotal", Value = ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits) },
                    OrderItems = GetOrderReceiptData(placeOrderResult)
                };

            }
        }
        
        /// <summary>
        /// Turns each VAT line into a tax item holding the amount in main currency units and the
        /// rate as a fraction. For example, VatType "12%" is trimmed to "12", parsed as 12 and
        /// stored as 0.12. A VatType that is null or cannot be parsed gives a rate of 0 rather than
        /// an error.
        /// </summary>
        private List<TaxItem> getTaxItemsFromPlaceOrderResult(PlaceOrderResult placeOrderResult, string receiptCulture, string vatInThisLanguage)
        {
            var outputList = new List<TaxItem>();
            foreach (var vat in placeOrderResult.OrderReceiptData.TotalPrice.Vat)
            {
                double ValueInCustomerCurrency = ToDoubleInCurrencyMainUnit(vat.Amount, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits); 
                var allowLeadingWhite = NumberStyles.AllowLeadingWhite;
                var allowTrailingWhite = NumberStyles.AllowTrailingWhite;
                var allowLeadingSign = NumberStyles.AllowLeadingSign;
                var allowTrailingSign = NumberStyles.AllowTrailingSign;
                var allowDecimalPoint = NumberStyles.AllowDecimalPoint;
                var allowThousands = NumberStyles.AllowThousands;
                var allowCurrencySymbol = NumberStyles.AllowCurrencySymbol;
                var styles = allowLeadingWhite | allowTrailingWhite
                                               | allowLeadingSign | allowTrailingSign
                                               | allowDecimalPoint | allowThousands | allowCurrencySymbol;

                // en-GB formatting makes '.' the decimal separator and ',' the thousands
                // separator, so "12.5%" gives 0.125 whatever the kiosk culture.
                var ic = CultureInfo.CreateSpecificCulture("en-GB");

                double.TryParse(vat.VatType?.Trim('%'), styles, ic, out double percent);

                outputList.Add(new
                    TaxItem()
                {
                    TaxAmount = new NamedDouble { Name = vatInThisLanguage, Value = ValueInCustomerCurrency },
                    TaxRate = new NamedDouble { Name = vatInThisLanguage, Value = percent / 100 }
                });

            }

            return outputList;
        }

        /// <summary>
        /// Converts an amount in minor units to main units by dividing by a power of ten in
        /// decimal, then converting to double. For example, 12950 with 2 decimal digits gives
        /// 129.5. A null amount gives 0.
        /// </summary>
        private double ToDoubleInCurrencyMainUnit(long? amountInLowestMonetaryUnit, int currencyDecimalDigits)
        {

            if(amountInLowestMonetaryUnit is null) {
                return 0d;
            }
            
            var amountInCanonicalUnit = (double)((decimal)amountInLowestMonetaryUnit.Value / (decimal)Math.Pow(10, currencyDecimalDigits));
            return amountInCanonicalUnit;

        }

        /// <summary>
        /// Maps each top-level order line to an item with quantity (default 1), title and gross
        /// price, and attaches all nested lines flattened in display order. OrderLines must be
        /// non-null, or ToList throws on the null sequence. Each top-level line's OrderLines must
        /// also be non-null (it may be empty), while deeper null lists are treated as empty.
        /// </summary>
        private List<OrderItem> GetOrderReceiptData(PlaceOrderResult placeOrderResult)
        {
            var orderItems = placeOrderResult.OrderReceiptData?.OrderLines?.Select(line =>
                new OrderItem
                {
                    Quantity = line.Quantity ?? 1,
                    Name = line.Title,
                    Value = ToDoubleInCurrencyMainUnit(line?.LinePrice?.Gross, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits),
                    SubItems =
                        FlattenRecursively(line.OrderLines, l => l.OrderLines ?? Enumerable.Empty<ZALDAFEN.Services.Core.Order.Receipts.OrderReceiptOrderLine>())
                            .Select(l => ConvertSubItem(l, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits))
                            .ToList()
                });

            return orderItems.ToList();
        }

        /// <summary>
        /// Builds the verification text from the entry mode and the cardholder verification method.
        /// ("Pin", "ContactLess") gives "ContactLess/Personlig kod", ("Pin", "Chip") gives
        /// "Personlig kod", ("NoCvmRequired", null) gives "-", and ("Signature", "Chip") gives
        /// "Chip/Signature". The "ContactLess" comparison is case-sensitive.
        /// </summary>
        private string GenerateCardVerificationMethodString(string verificationMethod, string cardEntryMode)
        {
            string prefix = string.IsNullOrEmpty(cardEntryMode) ? "-" : cardEntryMode.Equals("ContactLess") ? $"{cardEntryMode}" : "";

            switch (verificationMethod)
            {
                case "Pin":
                    return prefix + (prefix.Length > 0 ? "/" : "") + "Personlig kod";
                case "NoCvmRequired":
                    return prefix;
                default:
                    return cardEntryMode + "/" + verificationMethod;
            }
        }

        /// <summary>
        /// Prefixes the title with "+" or "-" according to the line's display type. A null line
        /// gives an item with an empty name, null quantity and value 0.
        /// </summary>
        private OrderSubItem ConvertSubItem(ZALDAFEN.Services.Core.Order.Receipts.OrderReceiptOrderLine line, int currencyDecimalDigits)
        {
            string name = "";
            if (line != null)
            {
                switch (line.DisplayType)
                {
                    case ZALDAFEN.Services.Core.Order.Receipts.OrderReceiptOrderLineDisplayType.ShowPlus:
                        {
                            name = "+" + line.Title;
                            break;
                        }
                    case ZALDAFEN.Services.Core.Order.Receipts.OrderReceiptOrderLineDisplayType.ShowMinus:
                        {
                            name = "-" + line.Title;
                            break;
                        }
                    default:
                        name = line.Title;
                        break;
                }
            }
            return new OrderSubItem
            {
                Name = name,
                Quantity = line?.Quantity, 
                ItemValue = ToDoubleInCurrencyMainUnit(line?.LinePrice?.Gross, currencyDecimalDigits),
            };
        }
        
        /// <summary>
        /// Iterative depth-first pre-order walk using an explicit stack. Children are pushed in
        /// reverse so they pop in their original order: A with children A1 and A2, followed by B,
        /// yields A, A1, A2, B. The walk is lazy, so it runs only when the caller enumerates it.
        /// </summary>
        static IEnumerable<T> FlattenRecursively<T>(IEnumerable<T> items, Func<T, IEnumerable<T>> getSubItemsFunc)
        {
            var itemsLeft = new Stack<T>(items.Reverse());
            while (itemsLeft.Any())
            {
                var currentItem = itemsLeft.Pop();
                yield return currentItem;

                var subItems = getSubItemsFunc(currentItem);
                foreach (var subItem in subItems.Reverse())
                    itemsLeft.Push(subItem);
            }
        }
    }
}
