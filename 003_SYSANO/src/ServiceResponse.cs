/*
 * Every reply and event to the till goes through one of the four public builders, each of which
 * starts from Header and ends in Send. Replies are serialised with GetJSONString and events with
 * GetEventJSONString. Header copies the given type, command, POS model, custom parameters, result,
 * detail and event name into a fresh outJson. Send hands the text to TillServer's broadcast. When
 * the till server isn't listening, the message is dropped and only logged as a warning, so
 * callers, which return void, never learn of the loss.
 */
using CommSvr;
using Newtonsoft.Json.Linq;
using Zaltavex.ChipDna;

namespace SYSANO
{
    /// <summary>
    /// Builds the outJson messages and sends them to the till: replies (Result, with Parameters and
    /// a parsed ChipDNA Response where given) and events (Event, with the event's parameters).
    /// </summary>
    public static class ServiceResponse
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// eventName, where given, names the event that will bring the outcome later.
        /// </summary>
        public static void SendResult(string type, string command, string posModel, JObject customParam, string result, string detail,
            JObject parameters = null, Response response = null, string eventName = null)
        {
            outJson reply = Header(type, command, posModel, customParam, result, detail, eventName);
            if (parameters != null)
            {
                reply.SetParameters(parameters);
            }
            // ParseResponse can't tell a missing response, so none is handed to it.
            if (response != null)
            {
                reply.ParseResponse(response);
            }
            Send(reply.GetJSONString());
        }

        public static void SendEventResult(string type, string command, string posModel, JObject customParam, string result, string detail,
            EventParameters eventParameters, string eventName)
        {
            outJson message = Header(type, command, posModel, customParam, result, detail, eventName);
            // Unlike the JObject in SendCommonEventResult, eventParameters is used here without a
            // null check.
            foreach (Parameter parameter in eventParameters.ToList())
            {
                message.setEventParameter(parameter.Key, parameter.Value);
            }
            Send(message.GetEventJSONString());
        }

        public static void SendErrorEventResult(string type, string command, string posModel, JObject customParam, string result, string detail,
            ClientHelperErrorEventArgs errorEventArgs, string eventName)
        {
            outJson message = Header(type, command, posModel, customParam, result, detail, eventName);
            // Only the exception's message reaches the till, and errorEventArgs and its
            // RaisedException are dereferenced unchecked, so both have to be set.
            message.setEventParameter("RaisedException", errorEventArgs.RaisedException.Message);
            Send(message.GetEventJSONString());
        }

        /// <summary>
        /// Each property of result, where given, becomes an event parameter.
        /// </summary>
        public static void SendCommonEventResult(string type, string command, string posModel, JObject customParam, string result, string detail,
            JObject eventResult, string eventName)
        {
            outJson message = Header(type, command, posModel, customParam, result, detail, eventName);
            // A null eventResult still sends the event, carrying just the header fields.
            if (eventResult != null)
            {
                foreach (JProperty property in eventResult.Properties())
                {
                    message.setEventParameter(property.Name, property.Value);
                }
            }
            Send(message.GetEventJSONString());
        }

        private static outJson Header(string type, string command, string posModel, JObject customParam, string result, string detail, string eventName)
        {
            // Every field is set even when null; TillServer, for a request that isn't a JSON
            // object, passes null type, command, POS model and custom parameters.
            outJson message = new outJson();
            message.SetType(type);
            message.SetCommand(command);
            message.SetPosModel(posModel);
            message.setCustomParam(customParam);
            message.SetResult(result);
            message.SetDetail(detail);
            message.SetEventName(eventName);
            return message;
        }

        private static void Send(string message)
        {
            // False covers both a stopped server and one that is no longer listening; with the
            // server up but no till connected it returns true, and the message goes nowhere.
            if (!TillServer.Send(message))
            {
                WinLog.WriteWarning("Till server is not running, message not sent: " + message);
            }
        }
    }
}
