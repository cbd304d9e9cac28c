/*
 * Registers an "UploadLogFiles" device method that zips the newest .log file from each requested
 * directory and uploads the archive as a blob. The payload must carry logFilesPaths, a
 * semicolon-separated list of directories. A missing body or a missing field yields 400. The zip
 * is built in memory and sent through the IoT Hub connector. The outcome of the upload task
 * becomes a 200 or 500 reply.
 */
using TORMEVEL.IoTHub;
using log4net;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TORMEVEL.MethodCallHandlers
{
    public class UploadLogFiles : IMethodCallHandler
    {
        IIoTHubConnector _iotHubConnector;
        private static readonly ILog Log = LogManager.GetLogger(typeof(UploadLogFiles));

        public UploadLogFiles(IIoTHubConnector iotHubConnector)
        {
            _iotHubConnector = iotHubConnector;
        }

        /// <summary>
        /// Opens the file with share flags that let other processes keep writing to or deleting it,
        /// so a log still in use can be read. The buffer is sized to the file length at open time.
        /// </summary>
        public byte[] ReadAllBytes(string fileName)
        {
            byte[] buffer = null;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
            {
                buffer = new byte[fs.Length];
                fs.Read(buffer, 0, (int)fs.Length);
            }
            return buffer;
        }

        public async Task StartListening()
        {
            // register handler that gets the service logfile
            await _iotHubConnector.RegisterDeviceMethodHandler("UploadLogFiles", payload =>
            {
                string logFilesPath = "";
                // A null payload, a null body and the literal text "null" are all rejected, since
                // none of them gives an object to read logFilesPaths from.
                if (payload != null && payload.Body != null && payload.Body != "null")
                {
                    dynamic payloadObject = JsonConvert.DeserializeObject(payload.Body);
                    if (payloadObject.logFilesPaths != null)
                    {
                        // The value is one string despite the plural name. For example,
                        // "logs/a;logs/b" becomes two directories after the split below.
                        logFilesPath = payloadObject.logFilesPaths;
                    }
                    else
                    {
                        return Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes("{\"result\":\"Missing parameter 'logFilesPaths'! Use ; as separator.\"}"), 400));
                    }
                }
                else
                {
                    return Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes("{\"result\":\"Missing payload with parameter 'logFilesPaths'! Use ; as separator\"}"), 400));
                }
                
                var extension = "log";

                byte[] logFilesZipped = null;

                using (var logFilesZippedMemoryStream = new MemoryStream())
                {
                    // leaveOpen is true so the memory stream outlives the archive. The archive
                    // must be disposed before ToArray so the zip is complete.
                    using (var zipArchive = new ZipArchive(logFilesZippedMemoryStream, ZipArchiveMode.Create, true))
                    {
                        string[] paths = logFilesPath.Split(';');
                        foreach (var path in paths)
                        {
                            var directory = new DirectoryInfo(path);
                            // Only the most recently written *.log file in each directory is
                            // included. A directory with none adds nothing. A path that does not
                            // exist makes GetFiles throw, which ends the call.
                            var logfile = directory.GetFiles("*." + extension)
                                .OrderByDescending(f => f.LastWriteTime)
                                .FirstOrDefault();

                            if(logfile != null)
                            {
                               var logfileName = logfile.Name;
                                // Each file is stored under its bare name, so two directories
                                // whose newest files share a name give two entries with the same
                                // name.
                                using (Stream zipFile = zipArchive.CreateEntry(logfileName, CompressionLevel.Fastest).Open())
                                {
                                    StreamWriter writer = new StreamWriter(zipFile);
                                    byte[] content = ReadAllBytes(logfile.FullName);
                                    // The bytes are decoded as UTF-8 and re-encoded by the writer,
                                    // so the entry holds the text of the log.
                                    writer.Write(Encoding.UTF8.GetString(content));
                                    writer.Flush();
                                    writer.Close();
                                }
                            }
                        } 
                    }

                    logFilesZipped = logFilesZippedMemoryStream.ToArray();
                }

                if (logFilesZipped != null && logFilesZipped.Length > 0)
                {
                    // The blob name follows logfiles-<deviceId>-<UTC round-trip timestamp>.zip,
                    // keeping uploads from the same device apart.
                    var blobname = $"logfiles-{payload.DeviceId}-{DateTimeOffset.UtcNow.ToString("o")}.zip";
                    // ContinueWith turns the upload task into the method response. A faulted or
                    // canceled upload logs its exception and returns 500. Otherwise the reply is
                    // 200 with the blob name.
                    return _iotHubConnector.SendContent(logFilesZipped, blobname).ContinueWith(t =>
                    {
                        if (t.IsFaulted || t.IsCanceled)
                        {
                            Log.Error($"Upload of logfiles to blob '{blobname}' failed.", t.Exception);
                            return new MethodResponse(Encoding.UTF8.GetBytes($"{{\"result\":\"Upload of logfiles to blob '{blobname}' failed.\"}}"), 500);
                        }
                        return new MethodResponse(Encoding.UTF8.GetBytes($"{{\"result\":\"Logfiles uploaded to blob '{blobname}' successfully.\"}}"), 200);
                    });
                }
                else
                {
                    return Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes("{\"result\":\"No logfiles found.\"}"), 500));
                }

            });
            Log.Debug("Upload logfiles methodcall listening");
        }
    }
}
