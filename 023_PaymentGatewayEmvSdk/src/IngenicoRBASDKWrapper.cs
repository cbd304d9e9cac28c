using RBA_SDK;

namespace PaymentGateway.EmvSdk
{
    /// <summary>
    /// One shared gate to the RBA SDK: parameters by id, and messages sent with retries, a failure
    /// after the last retry throwing TerminalCommunicationException.
    /// </summary>
    public class IngenicoRBASDKWrapper
    {
        private static readonly IngenicoRBASDKWrapper instance = new IngenicoRBASDKWrapper();

        private IngenicoRBASDKWrapper()
        {
        }

        public static IngenicoRBASDKWrapper getWrapperInstance()
        {
            return instance;
        }

        public void SetParam(PARAMETER_ID id, string value)
        {
            RBA_API.SetParam(id, value);
        }

        public string GetParam(PARAMETER_ID id)
        {
            return RBA_API.GetParam(id);
        }

        /// <summary>
        /// Sends the message once plus up to retries more times until the SDK reports success.
        /// </summary>
        public void ProcessMessage(MESSAGE_ID msgID, int retries)
        {
            ProcessMessage(msgID, retries, false);
        }

        /// <summary>
        /// With ignoreFailure a message that still fails is given up silently (a cancel to a
        /// terminal that is already idle).
        /// </summary>
        public void ProcessMessage(MESSAGE_ID msgID, int retries, bool ignoreFailure)
        {
            ERROR_ID result = ERROR_ID.RESULT_ERROR;
            for (int attempt = 0; attempt <= retries && result != ERROR_ID.SUCCESS; attempt++)
            {
                result = RBA_API.ProcessMessage(msgID);
            }
            if (result != ERROR_ID.SUCCESS && !ignoreFailure)
            {
                throw new TerminalCommunicationException("Message " + msgID + " failed: " + result);
            }
        }
    }
}
