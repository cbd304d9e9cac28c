using System;
using System.ServiceModel;

namespace TORMEVEL.Integrations.RENVIDEX
{
    internal static class CommunicationObjectExtensions
    {
        /// <summary>
        /// Closes a service client, or aborts it when it is faulted or closing fails. A client that
        /// was never created (null) is left alone.
        /// </summary>
        public static void CloseOrAbort(this ICommunicationObject client)
        {
            if (client == null)
                return;
            try
            {
                if (client.State == CommunicationState.Faulted)
                    client.Abort();
                else
                    client.Close();
            }
            catch (Exception)
            {
                client.Abort();
            }
        }
    }
}
