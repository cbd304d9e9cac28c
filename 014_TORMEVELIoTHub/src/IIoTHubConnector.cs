/*
 * Declares a device's connection to an IoT hub. It covers reading and watching desired twin
 * properties, reading and writing reported ones, and answering direct methods by name. It also
 * uploads files or bytes to blobs, sends events, and reports its connection status.
 */
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Storage.Blob;
using System;
using System.Threading.Tasks;

namespace TORMEVEL.IoTHub
{
    public interface IIoTHubConnector : IDisposable
    {
        string DeviceId { get; }
        IoTHubConnectorStatus Status { get; }

        /// <summary>
        /// Values come back as plain objects; GetProperties turns them into a typed contract
        /// through a JSON round trip.
        /// </summary>
        Task<object> GetDesiredPropertyValue(string propertyName);
        Task<IDisposable> OnDesiredPropertyChanged(string propertyName, Func<Task> onDesiredPropertyChangedHandler);

        Task RegisterDeviceMethodHandler(string methodName, Func<C2DMethodCallData, Task<MethodResponse>> onMethodCalled);

        Task SetReportedPropertyValue<T>(string propertyName, T propertyValue);
        Task<object> GetReportedPropertyValue(string propertyName);

        Task SendFile(string filePath, string blobName);
        Task SendContent(byte[] content, string blobName);
        string GetAdHocSasUrlForBlob(string blobName, SharedAccessBlobPermissions permission, int sasMinutesValid);

        Task SendEvent(EventMessage message);

        Task Reinitialize();

        void SetConnectionStatusChangesHandlerFunction(Action<IoTHubConnectorStatus> action);
    }
}
