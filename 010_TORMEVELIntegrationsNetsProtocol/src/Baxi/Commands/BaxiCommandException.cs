using System;
using TORMEVEL.Integrations.Nets.Protocols.Results;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands
{
    /// <summary>
    /// Carries the numeric error code from the terminal library, so it can be mapped to an
    /// ErrorCondition.
    /// </summary>
    public class BaxiCommandException : Exception
    {
        public int ErrorCode { get; }

        public BaxiCommandException(int errorCode, string errorString) : base($"Error code: {errorCode} {errorString}")
        {
            ErrorCode = errorCode;
        }
    }

    public static class BaxiCommandExceptionExtensions
    {
        /// <summary>
        /// Sorts library error codes into categories, which decide whether the terminal counts as
        /// offline or fatally broken. Any code not listed becomes MessageFormat.
        /// </summary>
        public static ErrorCondition AsErrorCondition(this BaxiCommandException exception)
        {
            switch (exception.ErrorCode)
            {
                // Even code 0 is treated as a failure here, because this method is reached only
                // after an error was raised.
                case 0:
                    //    BAXI_RESULT_OK = 0			Reserved. For internal use only.
                    return ErrorCondition.DeviceOut;
                case 99:
                    //    BAXI_RES_SERIAL_TRANSACTION	Reserved for internal use only. (Multiple financial transactions cannot be running simultaneously.)
                    return ErrorCondition.DeviceOut;
                case 2011:
                    //    BAXI_RESULT_INVALID_SERIAL_LENGTH	Reserved. For internal use only.
                    return ErrorCondition.DeviceOut;
                case 6006:
                    //    BAXI_RESULT_UNSUPPORTED_ACTION	The requested action is not a valid one. "TransferAmount" only supports AuthorizationInquiry, Return or Reversal payment actions. Voiding a "Reservation" is not supported - use Administration instead.
                    return ErrorCondition.DeviceOut;
                case 7001:
                    //    BAXI_RES_ACTION_PART_DONE	Reserved. For internal use only.
                    return ErrorCondition.Undefined;
                case 2101:
                    //    BAXI_RES_TCP_CLIENT_CLOSED	TCP connection closed by POS client application.
                    return ErrorCondition.DeviceOut;
                case 2102:
                    //    BAXI_RES_TCP_CLIENT_TIMEOUT	BAXI terminal and/or Application detected a TCP communication timeout.
                    return ErrorCondition.Timeout;
                case 2103:
                    //    BAXI_RES_TCP_CLIENT_INVALID_RESPONSE[...	BAXI terminal or POS application detected an invalid response message via TCP connection. (Before or during transmission of TLV data.)
                    return ErrorCondition.DeviceOut;
                case 2104:
                    //    BAXI_RES_TCP_CLIENT_INVALID_TRANSACT[...	BAXI terminal or POS application detected an invalid financial transaction message via TCP connection.
                    return ErrorCondition.MessageFormat;
                case 2105:
                    //    BAXI_RES_TCP_CLIENT_COMMUNICATION_ERROR	A communication error occurred between BAXI terminal and POS application.
                    //    *** This error applies to the TCP and Com port transport method.
                    return ErrorCondition.DeviceOut;
                case 2106:
                    //    BAXI_RES_TCP_CLIENT_TLD_VAR_ERROR	TCP/IP communication error for BAXI terminal and POS client. Critical TLD header tag variable (Reserved for internal use only.)
                    return ErrorCondition.DeviceOut;
                // An inserted card maps to InsertedCard, which is neither an error nor fatal, so
                // status stays online.
                case 5000:
                    //BAXI_RSP_ERROR_ALREADY_ACTIVE = 5000	Card inserted on BAXI PIN pad or 5E Display.
                    return ErrorCondition.InsertedCard;
                case 7005:
                    //BAXI_RSP_ERROR_NAME_RESOLUTION = 7005	DNS problem (Primary and/or secondary name servers are not responding.) All primary and alternate hosts are busy, timed out, or could not connect. (Verify the Internet connection http://support.netaxept.com/worldline/netaxept/netaxept...).
                    return ErrorCondition.DeviceOut;
                case 7007:
                    //BAXI_RSP_ERROR_CONNECT_TIMEOUT = 7007	POS Terminal Tx/Rx Fail. Connect timeout. Could not connect to host. (Verify the Internet connection http://support.netaxept.com/worldline/netaxept/netaxept...).
                    return ErrorCondition.DeviceOut;
                case 7008:
                    //BAXI_RSP_ERROR_SELECT_TIMEOUT = 7008	Host not reachable (Call Center phone number may be restricted). (Verify the Internet connection http://support.netaxept.com/worldline/netaxept/netaxept...).
                    return ErrorCondition.UnreachableHost;
                case 7009:
                    //BAXI_RSP_ERROR_RECV_TIMEOUT = 7009	Timeout while waiting for response from host. (Verify the Internet connection http://support.netaxept.com/worldline/netaxept/netaxept...).
                    return ErrorCondition.Timeout;
                case 7010:
                    //BAXI_RSP_ERROR_SEND_ERROR = 7010	Network error. (Most likely host is not reachable). (Verify the Internet connection http://support.netaxept.com/worldline/netaxept/netaxept...).
                    return ErrorCondition.DeviceOut;
                case 7011:
                    //BAXI_RSP_ERROR_RECV_ERROR = 7011	Host closed connection or network error. (Verify the Internet connection http://support.netaxept.com/worldline/netaxept/netaxept...).
                    return ErrorCondition.DeviceOut;
                case 7012:
                    //BAXI_RSP_ERROR_COMMUNICATION_ERROR = 7012	General network communication error.
                    return ErrorCondition.MessageFormat;
                case 7013:
                    //BAXI_RSP_ERROR_INVALID_RETURN_DATA = 7013	Invalid data from host.
                    return ErrorCondition.Undefined;
                case 7015:
                    //BAXI_RSP_ERROR_INCORRECT_DATA = 7015	Incorrect response data from authorization host.
                    return ErrorCondition.MessageFormat;
                // InProgress does not mark the terminal offline, since the library is still
                // waiting for the host's reversal response.
                case 7100:
                    //BAXI_RSP_ERROR_REVERSAL_IN_PROGRESS = 7100	Reversal in progress. (Should be rare.) TransferAmount function monitors these cases and waits up to 80 seconds for reversal response from host AFTER sending reversal request.
                    return ErrorCondition.InProgress;
                case 7101:
                    //BAXI_RSP_ERROR_REVERSAL_TIMED_OUT = 7101	Reversal timed out. "7017" response can also indicate timeouts while connecting to host which implies reversal was not performed (not needed). Original initial transaction may or may not have been processed by host.
                    return ErrorCondition.DeviceOut;
                case 7102:
                    //BAXI_RSP_ERROR_REVERSAL_NO_RESPONSE = 7102	Reversal - Response not received from host.
                    return ErrorCondition.Undefined;
                case 7103:
                    //BAXI_RSP_ERROR_PA_NOT_PROPER_STATUS = 7103	Reservation, Return, Wallet or "SuperMiljöpoäng" summarization not made due to stored reservations. (See other "71xx" responses.)
                    return ErrorCondition.DeviceOut;
                // Busy does not set Offline or FatalError.
                case 7104:
                    //BAXI_RSP_ERROR_PA_NOT_FOUND = 7104	Reservation, Return, Wallet not made due to stored reservations. (See other "71xx" responses.) Reserved for future use.
                    return ErrorCondition.Busy;
                default:
                    return ErrorCondition.MessageFormat;
            }
        }
    }
}
