// Stands in for Vanara.PInvoke.Printing's WinSpool (the Windows print spooler, winspool.drv), which is not served:
// only the members 017 (WindowsPrintSpoolerMonitor) and 020 (WindowsPrintSpoolerPrintingHandler) call, over a
// spooler kept in files. A print queue is a folder <root>/<queue name>; root is the environment variable
// WINSPOOL_ROOT, else the appSetting "WinSpool.Root", else <temp>/winspool. A queue that has no folder is not
// installed (OpenPrinter fails); a queue name that is a full path names its folder directly.
//   <queue>/status      the printer status: PRINTER_STATUS names with or without the PRINTER_STATUS_ prefix
//                       (e.g. PAPER_OUT, DOOR_OPEN) or numbers (0x80), separated by spaces, commas or |;
//                       missing or empty = 0 (ready).
//   <queue>/<id>.spl    a job being written (status 0, spooling); EndDocPrinter renames it <id>.prn.
//   <queue>/<id>.prn    a written job holding its RAW bytes. When jobs are enumerated, it is printed, i.e.
//                       moved to <queue>/printed/<id>.prn and no longer listed, unless the queue says otherwise:
//   <queue>/jobstatus   if present, every written job reports this JOB_STATUS (e.g. ERROR, PRINTING, PRINTED)
//                       and stays queued; otherwise a job stays queued with JOB_STATUS_ERROR while the printer
//                       status has a flag other than WAITING, PRINTING, PROCESSING or BUSY.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Vanara.PInvoke
{
    public static partial class WinSpool
    {
        [Flags]
        public enum PRINTER_STATUS : uint
        {
            PRINTER_STATUS_PAPER_OUT = 0x10,
            PRINTER_STATUS_BUSY = 0x200,
            PRINTER_STATUS_PRINTING = 0x400,
            PRINTER_STATUS_WAITING = 0x2000,
            PRINTER_STATUS_PROCESSING = 0x4000,
            PRINTER_STATUS_DOOR_OPEN = 0x400000,
        }

        [Flags]
        public enum JOB_STATUS : uint
        {
            JOB_STATUS_ERROR = 0x2,
            JOB_STATUS_PRINTING = 0x10,
            JOB_STATUS_PRINTED = 0x80,
            JOB_STATUS_COMPLETE = 0x1000,
            JOB_STATUS_RETAINED = 0x2000,
        }

        public struct PRINTER_DEFAULTS { }

        public struct DOC_INFO_1
        {
            public string pDocName;
            public string pDatatype;
        }

        public struct PRINTER_INFO_2
        {
            public PRINTER_STATUS Status;
        }

        public struct JOB_INFO_2
        {
            public uint JobId;
            public JOB_STATUS Status;
        }

        /// <summary>A handle to an open queue folder, with the job it is writing.</summary>
        public class SafeHPRINTER : SafeHandle
        {
            private static int _lastHandle;
            private bool _ownsHandle = true;
            internal readonly string Queue;
            internal string JobFile;

            internal SafeHPRINTER(string queue) : base(IntPtr.Zero, true)
            {
                Queue = queue;
                if (queue != null) SetHandle(new IntPtr(Interlocked.Increment(ref _lastHandle)));
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            /// <summary>Closing the SafeHandle no longer closes the queue; ClosePrinter does.</summary>
            public void ReleaseOwnership() => _ownsHandle = false;

            protected override bool ReleaseHandle() => !_ownsHandle || ClosePrinter(this);
        }

        private static readonly object Spooler = new object();

        private static string Root =>
            Environment.GetEnvironmentVariable("WINSPOOL_ROOT") ?? ConfigurationManager.AppSettings["WinSpool.Root"]
            ?? Path.Combine(Path.GetTempPath(), "winspool");

        public static bool OpenPrinter(string pPrinterName, out SafeHPRINTER phPrinter, PRINTER_DEFAULTS pDefault = default)
        {
            var queue = string.IsNullOrEmpty(pPrinterName) ? null : Path.Combine(Root, pPrinterName);
            phPrinter = new SafeHPRINTER(queue != null && Directory.Exists(queue) ? queue : null);
            return !phPrinter.IsInvalid;
        }

        public static bool ClosePrinter(SafeHPRINTER hPrinter) => hPrinter?.Queue != null;

        public static T GetPrinter<T>(SafeHPRINTER hPrinter) where T : struct
        {
            object info = new PRINTER_INFO_2 { Status = ReadStatus<PRINTER_STATUS>(Path.Combine(hPrinter.Queue, "status")) };
            return (T)info;
        }

        public static IEnumerable<T> EnumJobs<T>(SafeHPRINTER hPrinter, uint FirstJob = 0, uint NoJobs = uint.MaxValue) where T : struct
        {
            var jobs = new List<object>();
            lock (Spooler)
            {
                var printer = ReadStatus<PRINTER_STATUS>(Path.Combine(hPrinter.Queue, "status"));
                var jobStatusFile = Path.Combine(hPrinter.Queue, "jobstatus");
                var blocked = (printer & ~(PRINTER_STATUS.PRINTER_STATUS_WAITING | PRINTER_STATUS.PRINTER_STATUS_PRINTING
                    | PRINTER_STATUS.PRINTER_STATUS_PROCESSING | PRINTER_STATUS.PRINTER_STATUS_BUSY)) != 0;
                foreach (var file in JobFiles(hPrinter.Queue))
                {
                    JOB_STATUS status = 0;
                    if (file.EndsWith(".prn"))
                    {
                        if (File.Exists(jobStatusFile)) status = ReadStatus<JOB_STATUS>(jobStatusFile);
                        else if (blocked) status = JOB_STATUS.JOB_STATUS_ERROR;
                        else
                        {
                            var printed = Directory.CreateDirectory(Path.Combine(hPrinter.Queue, "printed")).FullName;
                            File.Move(file, Path.Combine(printed, Path.GetFileName(file)));
                            continue;
                        }
                    }
                    jobs.Add(new JOB_INFO_2 { JobId = JobId(file), Status = status });
                }
            }
            return jobs.Skip((int)FirstJob).Take((int)Math.Min(NoJobs, int.MaxValue)).Cast<T>().ToList();
        }

        /// <summary>Starts a job file named after the next job id of the queue; returns 0 on failure.</summary>
        public static uint StartDocPrinter(SafeHPRINTER hPrinter, uint Level, ref DOC_INFO_1 pDocInfo)
        {
            if (hPrinter?.Queue == null || hPrinter.JobFile != null) return 0;
            lock (Spooler)
            {
                var printed = Path.Combine(hPrinter.Queue, "printed");
                var id = JobFiles(hPrinter.Queue).Concat(Directory.Exists(printed) ? JobFiles(printed) : new string[0])
                    .Select(JobId).DefaultIfEmpty(0u).Max() + 1;
                hPrinter.JobFile = Path.Combine(hPrinter.Queue, id + ".spl");
                File.WriteAllBytes(hPrinter.JobFile, new byte[0]);
                return id;
            }
        }

        public static bool StartPagePrinter(SafeHPRINTER hPrinter) => hPrinter?.JobFile != null;

        public static bool EndPagePrinter(SafeHPRINTER hPrinter) => hPrinter?.JobFile != null;

        public static bool WritePrinter(SafeHPRINTER hPrinter, byte[] pBuf, int cbBuf, out uint pcWritten)
        {
            pcWritten = 0;
            if (hPrinter?.JobFile == null) return false;
            using (var job = new FileStream(hPrinter.JobFile, FileMode.Append))
                job.Write(pBuf, 0, cbBuf);
            pcWritten = (uint)cbBuf;
            return true;
        }

        public static bool EndDocPrinter(SafeHPRINTER hPrinter)
        {
            if (hPrinter?.JobFile == null) return false;
            lock (Spooler)
                File.Move(hPrinter.JobFile, Path.ChangeExtension(hPrinter.JobFile, ".prn"));
            hPrinter.JobFile = null;
            return true;
        }

        private static IEnumerable<string> JobFiles(string folder) =>
            Directory.GetFiles(folder).Where(f => f.EndsWith(".spl") || f.EndsWith(".prn")).OrderBy(JobId);

        private static uint JobId(string file) => uint.TryParse(Path.GetFileNameWithoutExtension(file), out var id) ? id : 0;

        /// <summary>Flags from a status file: names (with or without the enum's prefix) or numbers.</summary>
        private static TEnum ReadStatus<TEnum>(string file) where TEnum : struct
        {
            uint flags = 0;
            var prefix = typeof(TEnum).Name + "_";
            var text = File.Exists(file) ? File.ReadAllText(file) : "";
            foreach (var word in text.Split(new[] { ' ', ',', '|', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Enum.TryParse<TEnum>(word.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? word : prefix + word, true, out var flag))
                    flags |= Convert.ToUInt32(flag);
                else if (word.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    flags |= Convert.ToUInt32(word.Substring(2), 16);
                else
                    flags |= uint.Parse(word);
            }
            return (TEnum)Enum.ToObject(typeof(TEnum), flags);
        }
    }
}
