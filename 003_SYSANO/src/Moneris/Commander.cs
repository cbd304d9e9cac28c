namespace SYSANO.Moneris
{
    /// <summary>
    /// One Moneris terminal transaction as the till sends it in Parameters: transtype (PURCHASE,
    /// PREAUTH, ADVICE, REFUND, PURCHASECORRECTION, REFUNDCORRECTION, BALANCE, CLOSE) and the fields
    /// Packer puts in the request.
    /// </summary>
    public class Commander
    {
        public string transtype;
        public string amount;
        public string tender;
        public string clerkID;
        public string invoice;
        public string upay;
        public string authcode;
        public string enrexref;
        public string dccflg;
        public string seqnum;
    }
}
