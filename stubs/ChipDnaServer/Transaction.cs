// Stands in for a transaction record of the ChipDNA Server, paid with the stand-in cardholder's one test card.
using System;

namespace ChipDnaServer
{
    public class Transaction
    {
        /// <summary>
        /// Every transaction reports this one card, with an expiry two years from today, whereas
        /// the real server reports the card that was actually presented.
        /// </summary>
        public const string Pan = "4761739001010119";
        public const string PanMasked = "************0119";
        public const string CardScheme = "VISA";
        public static readonly string ExpiryDate = DateTime.Today.AddYears(2).ToString("yyMM");

        public string Reference;
        public string Type;
        public string Id;
        public string TerminalId;
        public string BatchReference;
        public string AuthCode;
        public DateTime AuthDateTime;
        public string State = "InProgress";
        public string VoidReason;
        public bool SignatureRequired;
        public int Amount;
        public int Gratuity;
        public int Refunded;

        public int Total => Amount + Gratuity;

        public Params Result(string result)
        {
            var parameters = new Params
            {
                { "TRANSACTION_RESULT", result }, { "REFERENCE", Reference }, { "TRANSACTION_ID", Id }, { "TRANSACTION_TYPE", Type },
                { "AMOUNT", Amount.ToString() }, { "TOTAL_AMOUNT", Total.ToString() },
                { "AUTH_DATE_TIME", AuthDateTime.ToString("yyyyMMddHHmmss") },
                { "CARD_SCHEME_ID", CardScheme }, { "PAN_MASKED", PanMasked }, { "EXPIRY_DATE", ExpiryDate }
            };
            if (AuthCode != null)
                parameters.Add("AUTH_CODE", AuthCode);
            if (BatchReference != null)
                parameters.Add("BATCH_REFERENCE", BatchReference);
            return parameters;
        }

        public Params Information()
        {
            var information = Result(State == "Declined" ? "DECLINED" : "APPROVED");
            information.Add("TRANSACTION_STATE", State);
            if (Gratuity > 0)
                information.Add("GRATUITY", Gratuity.ToString());
            if (Refunded > 0)
                information.Add("REFUNDED_AMOUNT", Refunded.ToString());
            if (VoidReason != null)
                information.Add("VOID_REASON", VoidReason);
            return information;
        }
    }
}
