/*
 * Registers a "TakeScreenshot" device method that asks the GUI for a screenshot, uploads the image
 * and returns a link to it. TakeScreenshot broadcasts a request message, then waits for the first
 * buffer from the shared ScreenshotObservable. TakeAndSaveScreenshot uploads that buffer under the
 * given blob name and asks the connector for a read-only SAS URL to the blob.
 */
using TORMEVEL.IoTHub;
using Microsoft.Azure.Devices.Client;
using System.Text;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Service.Messages;
using TORMEVEL.Contracts.Interfaces;
using Microsoft.Azure.Storage.Blob;
using System;
using TORMEVEL.Contracts;
using System.Reactive.Linq;

namespace TORMEVEL.MethodCallHandlers
{
    public class TakeScreenshotMethod : IMethodCallHandler
    {
        IIoTHubConnector _iotHubConnector;
        IGuiConnector _guiConnector;

        public TakeScreenshotMethod(IIoTHubConnector iotHubConnector, IGuiConnector guiConnector)
        {
            _iotHubConnector = iotHubConnector;
            _guiConnector = guiConnector;
        }

        public async Task StartListening()
        {
            await _iotHubConnector.RegisterDeviceMethodHandler("TakeScreenshot", async payload =>
            {
                // The name is unique per device and moment. For example, device dev1 yields
                // screenshots/dev1-<UTC round-trip timestamp>.jpg.
                var blobname = $"screenshots/{payload.DeviceId}-{DateTimeOffset.UtcNow.ToString("o")}.jpg";

                var url = await TakeAndSaveScreenshot(blobname);

                var methodResult = "{\"result\":\"Screenshot uploaded to blob " + blobname + " successfully.\", \"url\": \"" + url + "\"}";
                return new MethodResponse(Encoding.UTF8.GetBytes(methodResult), 200);
            });
        }

        public async Task<string> TakeAndSaveScreenshot(string blobName)
        {
            var buffer = await TakeScreenshot(_guiConnector);

            await _iotHubConnector.SendContent(buffer, blobName);

            return _iotHubConnector.GetAdHocSasUrlForBlob(blobName,
                    SharedAccessBlobPermissions.Read,
                    60);
        }

        public static async Task<byte[]> TakeScreenshot(IGuiConnector guiConnector)
        {
            await guiConnector.BroadcastAsync(new TakeScreenshotMessage());
            // FirstAsync completes with the first screenshot buffer the shared observable emits,
            // then drops its subscription.
            return await ScreenshotObservable.Instance.FirstAsync();
        }
    }
}
