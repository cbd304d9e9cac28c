namespace TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name = "PaymentReservationResult", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public class PaymentReservationResult : CommandResultOfPaymentReservationResultgkZsMAG9
    {
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal AuthorizedAmountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string BankAgentField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private CardData CardInfoField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CurrencyField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private CardholderVerificationMethod CvmField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private EmvData EmvInfoField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string StoreNumberField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TerminalIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TransactionIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TransactionTokenField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime UtcTimestampField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime ValidityDateField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public decimal AuthorizedAmount
        {
            get
            {
                return this.AuthorizedAmountField;
            }
            set
            {
                if ((this.AuthorizedAmountField.Equals(value) != true))
                {
                    this.AuthorizedAmountField = value;
                    this.RaisePropertyChanged("AuthorizedAmount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string BankAgent
        {
            get
            {
                return this.BankAgentField;
            }
            set
            {
                if ((object.ReferenceEquals(this.BankAgentField, value) != true))
                {
                    this.BankAgentField = value;
                    this.RaisePropertyChanged("BankAgent");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public CardData CardInfo
        {
            get
            {
                return this.CardInfoField;
            }
            set
            {
                if ((object.ReferenceEquals(this.CardInfoField, value) != true))
                {
                    this.CardInfoField = value;
                    this.RaisePropertyChanged("CardInfo");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Currency
        {
            get
            {
                return this.CurrencyField;
            }
            set
            {
                if ((object.ReferenceEquals(this.CurrencyField, value) != true))
                {
                    this.CurrencyField = value;
                    this.RaisePropertyChanged("Currency");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public CardholderVerificationMethod Cvm
        {
            get
            {
                return this.CvmField;
            }
            set
            {
                if ((this.CvmField.Equals(value) != true))
                {
                    this.CvmField = value;
                    this.RaisePropertyChanged("Cvm");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public EmvData EmvInfo
        {
            get
            {
                return this.EmvInfoField;
            }
            set
            {
                if ((object.ReferenceEquals(this.EmvInfoField, value) != true))
                {
                    this.EmvInfoField = value;
                    this.RaisePropertyChanged("EmvInfo");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string StoreNumber
        {
            get
            {
                return this.StoreNumberField;
            }
            set
            {
                if ((object.ReferenceEquals(this.StoreNumberField, value) != true))
                {
                    this.StoreNumberField = value;
                    this.RaisePropertyChanged("StoreNumber");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TerminalId
        {
            get
            {
                return this.TerminalIdField;
            }
            set
            {
                if ((object.ReferenceEquals(this.TerminalIdField, value) != true))
                {
                    this.TerminalIdField = value;
                    this.RaisePropertyChanged("TerminalId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TransactionId
        {
            get
            {
                return this.TransactionIdField;
            }
            set
            {
                if ((object.ReferenceEquals(this.TransactionIdField, value) != true))
                {
                    this.TransactionIdField = value;
                    this.RaisePropertyChanged("TransactionId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TransactionToken
        {
            get
            {
                return this.TransactionTokenField;
            }
            set
            {
                if ((object.ReferenceEquals(this.TransactionTokenField, value) != true))
                {
                    this.TransactionTokenField = value;
                    this.RaisePropertyChanged("TransactionToken");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime UtcTimestamp
        {
            get
            {
                return this.UtcTimestampField;
            }
            set
            {
                if ((this.UtcTimestampField.Equals(value) != true))
                {
                    this.UtcTimestampField = value;
                    this.RaisePropertyChanged("UtcTimestamp");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime ValidityDate
        {
            get
            {
                return this.ValidityDateField;
            }
            set
            {
                if ((this.ValidityDateField.Equals(value) != true))
                {
                    this.ValidityDateField = value;
                    this.RaisePropertyChanged("ValidityDate");
                }
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name = "PaymentAnnulmentResult", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public class PaymentAnnulmentResult : CommandResultOfPaymentAnnulmentResultgkZsMAG9
    {
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal AmountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TransactionIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime UtcTimestampField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public decimal Amount
        {
            get
            {
                return this.AmountField;
            }
            set
            {
                if ((this.AmountField.Equals(value) != true))
                {
                    this.AmountField = value;
                    this.RaisePropertyChanged("Amount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TransactionId
        {
            get
            {
                return this.TransactionIdField;
            }
            set
            {
                if ((object.ReferenceEquals(this.TransactionIdField, value) != true))
                {
                    this.TransactionIdField = value;
                    this.RaisePropertyChanged("TransactionId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime UtcTimestamp
        {
            get
            {
                return this.UtcTimestampField;
            }
            set
            {
                if ((this.UtcTimestampField.Equals(value) != true))
                {
                    this.UtcTimestampField = value;
                    this.RaisePropertyChanged("UtcTimestamp");
                }
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name = "PaymentReversalResult", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public class PaymentReversalResult : CommandResultOfPaymentReversalResultgkZsMAG9
    {
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal ReversedAmountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TransactionIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime UtcTimestampField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public decimal ReversedAmount
        {
            get
            {
                return this.ReversedAmountField;
            }
            set
            {
                if ((this.ReversedAmountField.Equals(value) != true))
                {
                    this.ReversedAmountField = value;
                    this.RaisePropertyChanged("ReversedAmount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TransactionId
        {
            get
            {
                return this.TransactionIdField;
            }
            set
            {
                if ((object.ReferenceEquals(this.TransactionIdField, value) != true))
                {
                    this.TransactionIdField = value;
                    this.RaisePropertyChanged("TransactionId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime UtcTimestamp
        {
            get
            {
                return this.UtcTimestampField;
            }
            set
            {
                if ((this.UtcTimestampField.Equals(value) != true))
                {
                    this.UtcTimestampField = value;
                    this.RaisePropertyChanged("UtcTimestamp");
                }
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name = "PaymentCaptureResult", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public class PaymentCaptureResult : CommandResultOfPaymentCaptureResultgkZsMAG9
    {
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private decimal CapturedAmountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TransactionIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime UtcTimestampField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public decimal CapturedAmount
        {
            get
            {
                return this.CapturedAmountField;
            }
            set
            {
                if ((this.CapturedAmountField.Equals(value) != true))
                {
                    this.CapturedAmountField = value;
                    this.RaisePropertyChanged("CapturedAmount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TransactionId
        {
            get
            {
                return this.TransactionIdField;
            }
            set
            {
                if ((object.ReferenceEquals(this.TransactionIdField, value) != true))
                {
                    this.TransactionIdField = value;
                    this.RaisePropertyChanged("TransactionId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime UtcTimestamp
        {
            get
            {
                return this.UtcTimestampField;
            }
            set
            {
                if ((this.UtcTimestampField.Equals(value) != true))
                {
                    this.UtcTimestampField = value;
                    this.RaisePropertyChanged("UtcTimestamp");
                }
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class KioskPaymentWsClient : System.ServiceModel.ClientBase<IKioskPaymentWs>, IKioskPaymentWs
    {
        public KioskPaymentWsClient()
        {
        }
        
        public KioskPaymentWsClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }
        
        public KioskPaymentWsClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }
        
        public KioskPaymentWsClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }
        
        public KioskPaymentWsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }

        public TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentResult RequestPayment(decimal amount)
        {
            return base.Channel.RequestPayment(amount);
        }
        
        public System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentResult> RequestPaymentAsync(decimal amount)
        {
            // Mono's WCF client does not pair the Task-based operation with the synchronous one.
            return System.Threading.Tasks.Task.Run(() => this.Channel.RequestPayment(amount));
        }
        
        public TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentReservationResult RequestPaymentReservation(decimal amount)
        {
            return base.Channel.RequestPaymentReservation(amount);
        }
        
        public System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentReservationResult> RequestPaymentReservationAsync(decimal amount)
        {
            return base.Channel.RequestPaymentReservationAsync(amount);
        }
        
        public TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentAnnulmentResult RequestPaymentAnnulment(string transactionToken)
        {
            return base.Channel.RequestPaymentAnnulment(transactionToken);
        }
        
        public System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentAnnulmentResult> RequestPaymentAnnulmentAsync(string transactionToken)
        {
            return base.Channel.RequestPaymentAnnulmentAsync(transactionToken);
        }
        
        public TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentReversalResult RequestPaymentReversal(string transactionToken)
        {
            return base.Channel.RequestPaymentReversal(transactionToken);
        }
        
        public System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentReversalResult> RequestPaymentReversalAsync(string transactionToken)
        {
            // Mono's WCF client does not pair the Task-based operation with the synchronous one.
            return System.Threading.Tasks.Task.Run(() => this.Channel.RequestPaymentReversal(transactionToken));
        }

        public TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentCaptureResult RequestPaymentCapture(string transactionToken)
        {
            return base.Channel.RequestPaymentCapture(transactionToken);
        }

        public System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentCaptureResult> RequestPaymentCaptureAsync(string transactionToken)
        {
            return base.Channel.RequestPaymentCaptureAsync(transactionToken);
        }
    }
}
