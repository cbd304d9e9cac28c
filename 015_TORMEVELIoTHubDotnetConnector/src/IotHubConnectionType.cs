/*
 * Selects the connector's transport; unrecognised values fall back to AMQP.
 */
namespace TORMEVEL.IoTHub.DotnetConnector;

public enum IotHubConnectionType
{
    Mqtt = 0,
    Amqp = 1,
    Http = 2,
}
