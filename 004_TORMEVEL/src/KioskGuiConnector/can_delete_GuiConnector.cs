/*
 * Holds three handlers. The first forwards shell process info to ShellProcessInfoObservable. The
 * second answers a request for desired kiosk settings: it first records and reports the shell
 * version when one is given, then sends the current settings back. The third replies with the
 * device id of Program.IoTHubConnector.
 */
using System;
using System.Threading.Tasks;

namespace TORMEVEL.KioskGuiConnector
{
    internal class ShellProcessInfoMessageHandler : MessageHandler<TORMEVEL.Contracts.Service.Messages.ShellProcessInfoMessage>
    {
        public override Task Handle(Contracts.Service.Messages.ShellProcessInfoMessage message, KioskAppSocket socket)
        {
            TORMEVEL.Contracts.ShellProcessInfoObservable.OnNextShellProcessInfo(message.shellProcessInfo);
            return Task.FromResult(true);

        }
    }

    internal class GetDesiredKioskSettingsMessageHandler : MessageHandler<TORMEVEL.Contracts.Service.Messages.GetDesiredKioskSettingsMessage>
    {
        public override async Task Handle(Contracts.Service.Messages.GetDesiredKioskSettingsMessage message, KioskAppSocket socket)
        {
            // The shell version is optional. Device info is reported only when a version comes
            // with the request.
            if (message.shellVersion != null)
            {
                KioskState.Instance.reportedDeviceInfo.shellVersion = message.shellVersion;
                await KioskState.Instance.ReportDeviceInfo();
            }

            var settings = await KioskState.Instance.GetDesiredSettingsMessage(Program.IoTHubConnector);
            // When there are no desired settings, the request gets no reply.
            if (settings.Settings != null)
            {
                await socket.SendObjectAsync(settings);
            }
        }
    }

    internal class GetDeviceIdMessageHandler : MessageHandler<TORMEVEL.Contracts.Service.Messages.GetDeviceIdMessage>
    {
        public override async Task Handle(Contracts.Service.Messages.GetDeviceIdMessage message,
            KioskAppSocket socket)
        {
            var deviceId = Program.IoTHubConnector.DeviceId;
            await socket.SendObjectAsync(new TORMEVEL.Contracts.Service.Messages.DeviceIdMessage { DeviceId = deviceId });
        }
    }
}
