/*
 * Collects the parts of one outgoing JSON message and renders them as text. Callers set scalar
 * values such as Type, Command and Result, and add request parameters, event parameters or
 * response entries. They then call GetJSONString or GetEventJSONString, each of which builds a new
 * JObject holding only the values that are set or non-empty. ParseResponse turns a library
 * Response into response entries by choosing a parser from the stored Command, so SetCommand must
 * come first. Entries added through the Add-style methods build up on the object until it is
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zaltavex.ChipDna;

namespace SYSANO
{
    public class outJson
    {
        /// <summary>
        /// Scalar header values. Each is written to the output only when it is not null.
        /// </summary>
        private String Type;
        private String Command;
        private String Result;
        private String Detail;
        private String POSModel;
        private String EventName;

        /// <summary>
        /// Json holds the request parameters written under Parameters by GetJSONString. response
        /// and responseArray are alternative Response bodies, and eventparameters is used only by
        /// GetEventJSONString.
        /// </summary>
        private JObject Json;
        private JObject response;
        private JObject eventparameters;
        private JArray responseArray;
        /// <summary>
        /// The constructor does not create this object, so it stays null and is left out of the
        /// output until setCustomParam is called.
        /// </summary>
        private JObject customparam;

        private WindowsEventLog WinLog;

        public outJson()
        {
            Json = new JObject();
            response = new JObject();
            eventparameters = new JObject();
            responseArray = new JArray();
            WinLog = new WindowsEventLog();
        }

        public void SetType(String type)
        {
            Type = type;
        }

        public void SetEventName(String name)
        {
            EventName = name;
        }

        public String GetEventName()
        {
            return EventName;
        }

        public void SetCommand(String command)
        {
            Command = command;
        }

        public void SetResult(String result)
        {
            Result = result;
        }

        public void SetDetail(String detail)
        {
            Detail = detail;
        }

        public void SetPosModel(String pos)
        {
            POSModel = pos;
        }

        /// <summary>
        /// Uses the indexer, so setting the same name twice keeps the last value.
        /// </summary>
        public void SetParameter(String name, String value)
        {
            Json[name] = value;
        }

        /// <summary>
        /// Replaces the whole parameter object, dropping anything set through SetParameter. Passing
        /// null makes GetJSONString throw on Json.Count.
        /// </summary>
        public void SetParameters(JObject par)
        {
            Json = par;
        }

        /// <summary>
        /// Replaces the response object and discards entries added earlier. The parse methods use
        /// it to install their result.
        /// </summary>
        public void SetResponse(JObject jar)
        {
            response = jar;
        }

        /// <summary>
        /// JObject.Add throws ArgumentException when the name already exists, so each response key
        /// can be added only once per object.
        /// </summary>
        public void AddResponse(String name, JToken value)
        {
            response.Add(name, value);
        }

        /// <summary>
        /// Follows the same duplicate rule as AddResponse: adding a name twice throws.
        /// </summary>
        public void setEventParameter(String name, String value)
        {
            eventparameters.Add(name, value);
        }

        public void setEventParameter(String name, JToken value)
        {
            eventparameters.Add(name, value);
        }

        public void setCustomParam(JObject jar)
        {
            customparam = jar;
        }

        public String GetParmetersJSON()
        {
            return Json.ToString();
        }

        /// <summary>
        /// Builds the event form: the header fields, Event, CustomParam and, when any were added,
        /// the event parameters under Parameters. Json and the response are not included.
        /// JObject.ToString returns indented JSON.
        /// </summary>
        public String GetEventJSONString()
        {
            JObject check = new JObject();
            if (Type != null)
            {
               check["Type"] = Type;
            }
            if (Command != null)
            {
                check["Command"] = Command;
            }
            if (Result != null)
            {
                check["Result"] = Result;
            }
            if (Detail != null)
            {
                check["Detail"] = Detail;
            }
            if (POSModel != null)
            {
                check["POSModel"] = POSModel;
            }
            if (EventName != null)
            {
                check["Event"] = EventName;
            }
                
            if (customparam != null)
            {
                check["CustomParam"] = customparam;
            }
            try
            {
                // If attaching the parameters throws, the exception is ignored and the text is
                // returned without a Parameters key.
                if (eventparameters.Count>0)
                {
                    check["Parameters"] = eventparameters;
                }
            }
            catch(Exception e) { }

            return check.ToString();
        }

        /// <summary>
        /// Builds the command form. Unlike the event form, it uses Json for Parameters and adds a
        /// Response.
        /// </summary>
        public String GetJSONString()
        {            
            JObject check = new JObject();
            if (Type != null)
            {
                check["Type"] = Type;
            }
            if (Command != null)
            {
                check["Command"] = Command;
            }
            if (Result != null)
            {
                check["Result"] = Result;
            }
            if (Detail != null)
            {
                check["Detail"] = Detail;
            }
            if (POSModel != null)
            {
                check["POSModel"] = POSModel;
            }
            if (EventName != null)
            {
                check["Event"] = EventName;
            }
                
            if (customparam != null)
            {
                check["CustomParam"] = customparam;
            }

            if (Json.Count > 0)
            {
                check["Parameters"] = Json;
            }
            // Response gets the object when it has any entries, and otherwise the array. If both
            // are empty, there is no Response key. Example: after GetCardStatusResponseParse,
            // response is empty, so the array of card entries is written.
            if (response.Count > 0)
            {
                check["Response"] = response;
            }
            else if (responseArray.Count > 0)
            {
                check["Response"] = responseArray;
            }
            
            return check.ToString();
           
        }

        /// <summary>
        /// Converts a status Response into response entries, one key per non-null status section,
        /// so absent sections are simply missing. All sections go through AddResponse except the
        /// platform status, which uses the indexer.
        /// </summary>
        private void GetStatusResponseParse(Response res)
        {
            ChipDnaStatus status = ChipDnaStatus.ParseFromResponse(res);
            
            // device status
            if (status.PaymentDeviceStatus != null)
            {
                List<PaymentDeviceStatus> pd = status.PaymentDeviceStatus.ToList<PaymentDeviceStatus>();
                JArray devicelist = new JArray();

                // An empty device list still adds PAYMENT_DEVICE_STATUS as an empty array.
                if (pd.Count > 0)
                {
                    foreach (PaymentDeviceStatus d in pd)
                    {
                        JObject item = new JObject();
                        item["IsAvailable"] = d.IsAvailable;
                        item["ProcessingTransaction"] = d.ProcessingTransaction;
                        item["AvailabilityError"] = d.AvailabilityError.ToString();
                        JObject erritem = new JObject();
                        
                        List<PaymentDeviceAvailabilityErrorInformation> erros = d.AvailabilityErrorInformation.ToList<PaymentDeviceAvailabilityErrorInformation>();                        
                        // When there are no error details, an empty string is written instead of
                        // an empty object. Otherwise each detail name becomes a key, and a
                        // repeated name throws.
                        if (erros.Count <= 0)
                        {
                            item["AvailabilityErrorInformation"] = "";
                        }
                        else
                        {
                            
                            foreach (PaymentDeviceAvailabilityErrorInformation err in erros)
                            {
                                erritem.Add(err.Name, err.Value);
                            }
                            item["AvailabilityErrorInformation"] = erritem;
                        }

                        item["ConfigurationState"] = d.ConfigurationState.ToString();
                        item["ConfiguredDeviceId"] = d.ConfiguredDeviceId;
                        item["ConfiguredDeviceModel"] = d.ConfiguredDeviceModel;

                        devicelist.Add(item);
                    }
                    
                }
                AddResponse("PAYMENT_DEVICE_STATUS", devicelist);
            }

            // Payment Platform status
            if (status.PaymentPlatformStatus != null)
            {
                PaymentPlatformStatus pps = status.PaymentPlatformStatus;
                JObject item = new JObject();
                item.Add("MachineLocalDateTime", pps.MachineLocalDateTime);
                item.Add("PaymentPlatformLocalDateTime", pps.PaymentPlatformLocalDateTime);
                item.Add("PaymentPlatformLocalDateTimeFormat", pps.PaymentPlatformLocalDateTimeFormat);
                item.Add("State", pps.State.ToString());

                response["PAYMENT_PLATFORM_STATUS"] = item;

            }

            // Request queue status
            if (status.RequestQueueStatus != null)
            {
                RequestQueueStatus rqs = status.RequestQueueStatus;
                JObject item = new JObject();
                item.Add("CreditConfirmRequestCount", rqs.CreditConfirmRequestCount);
                item.Add("CreditRequestCount", rqs.CreditRequestCount);
                item.Add("CreditVoidRequestCount", rqs.CreditVoidRequestCount);
                item.Add("DebitConfirmRequestCount", rqs.DebitConfirmRequestCount);
                item.Add("DebitRequestCount", rqs.DebitRequestCount);
                item.Add("DebitVoidRequestCount", rqs.DebitVoidRequestCount);
                item.Add("TotalRequestCount", rqs.TotalRequestCount);
                AddResponse("REQUEST_QUEUE_STATUS", item);
            }

            // server status
            if (status.ServerStatus != null)
            {
                ServerStatus ss = status.ServerStatus;
                JObject item = new JObject();
                item.Add("ChipDnaServerIssue", ss.ChipDnaServerIssue.ToString());
                item.Add("IsProcessingTransaction", ss.IsProcessingTransaction);
                AddResponse("CHIPDNA_STATUS", item);
            }

            // TMS status
            if (status.TmsStatus != null)
            {
                TmsStatus tms = status.TmsStatus;
                JObject item = new JObject();
                item.Add("DaysUntilConfigUpdateIsRequired", tms.DaysUntilConfigUpdateIsRequired);
                item.Add("LastConfigUpdateDateTime", tms.LastConfigUpdateDateTime);
                AddResponse("TMS_STATUS", item);
            }

            // Version parse
            if (status.VersionInfo != null)
            {
                List<ParameterTemplate> versionlist = status.VersionInfo;                
                JObject item = new JObject();
               
                // An empty version list is written as an empty string instead of an empty object.
                if (versionlist.Count > 0)
                {
                    foreach (ParameterTemplate v in versionlist)
                    {
                        item.Add(v.Key, v.Value);
                    }
                    AddResponse("VERSION_INFORMATION", item);
                }
                else
                {
                    AddResponse("VERSION_INFORMATION", "");
                }

            }
        }

        /// <summary>
        /// Copies every parameter of the response into a new object and installs it with
        /// SetResponse, discarding earlier entries. A repeated key throws.
        /// </summary>
        private void GetVersionResponseParse(Response res)
        {
            List<Parameter> respose = res.ToList();
            JObject item = new JObject();
            foreach (Parameter p in respose)
            {
                item.Add(p.Key, p.Value);
            }
            SetResponse(item);
        }

        /// <summary>
        /// Builds one object per card status entry, holding only the non-null fields, and clears
        /// response so that GetJSONString writes the array.
        /// </summary>
        private void GetCardStatusResponseParse(Response res)
        {
            DeviceCardStatusDataObject stat = new DeviceCardStatusDataObject(res);
            
            List<DeviceCardStatus> dc = stat.DeviceCardStatusList;
            JArray items = new JArray();
            foreach (DeviceCardStatus d in dc)
            {
                JObject item = new JObject();
                if (d.CardInsertionStatus != null)
                {
                    item.Add("CardInsertionStatus", d.CardInsertionStatus);
                }
                if (d.PaymentDeviceId != null)
                {
                    item.Add("PaymentDeviceId", d.PaymentDeviceId);
                }
                if (d.PaymentDeviceModel != null)
                {
                    item.Add("PaymentDeviceModel", d.PaymentDeviceModel);
                }
                items.Add(item);
            }

            // This clearing is needed because GetJSONString prefers a non-empty response object
            // over the array.
            response = new JObject();
            responseArray = items;
        }

        private void ResponseParse(Response response)
        {            
            // As in GetVersionResponseParse, the result replaces response entirely.
            List<Parameter> respose = response.ToList();
            JObject item = new JObject();
            foreach (Parameter p in respose)
            {
                // 不返回ReceiptData
                if (p.Key != "RECEIPT_DATA")
                {
                    item.Add(p.Key, p.Value);
                }                
            }
            SetResponse(item);
        }

        /// <summary>
        /// Turns a library Response into this message's Response. If ERRORS is present, the command
        /// parsers are skipped, and ERRORS plus TRANSACTION_RESULT, when present, are added to the
        /// existing response. Otherwise Command picks the parser: GetStatus, GetVersion and
        /// GetCardStatus each have their own, and any other value, including null, goes to
        /// ResponseParse.
        /// </summary>
        public void ParseResponse(Response res)
        {
            
            if (response != null)
            {
                // Each call logs the full incoming response at warning level before parsing it.
                WinLog.WriteWarning("ParseResponse, get respones: " + res.ToString());
                string val;
                // Both conditions must hold: the key exists and GetValue returns true.
                if (res.ContainsKey("ERRORS") && res.GetValue("ERRORS", out val))
                {
                    // Added through AddResponse, so parsing a second error response on the same
                    // object throws on the existing ERRORS key.
                    AddResponse("ERRORS", val);
                    if (res.ContainsKey("TRANSACTION_RESULT"))
                    {
                        string tempVal;
                        res.GetValue("TRANSACTION_RESULT", out tempVal);
                        AddResponse("TRANSACTION_RESULT", tempVal);
                    }
                }
                else
                {
                    switch (this.Command)
                    {
                        case "GetStatus":
                            GetStatusResponseParse(res);
                            break;
                        case "GetVersion":
                            GetVersionResponseParse(res);
                            break;
                        case "GetCardStatus":
                            GetCardStatusResponseParse(res);
                            break;
                        default:
                            ResponseParse(res);
                            break;

                    }
                }
                
            }
                                           
        }

    }
}
