// Stands in for the ChipDNA ClientLib's ParameterKeys: the names of the request, response and event
// parameters, one public const string each (TORMEVEL.Helpers lists them by reflection).
namespace Zaltavex.ChipDna
{
    public static class ParameterKeys
    {
        public const string AMOUNT = "AMOUNT";
        public const string AMOUNT_TYPE = "AMOUNT_TYPE";
        public const string AUTH_CODE = "AUTH_CODE";
        public const string AUTH_DATE_TIME = "AUTH_DATE_TIME";
        public const string AVAILABILITY_ERROR_INFORMATION = "AVAILABILITY_ERROR_INFORMATION";
        public const string BATCH_REFERENCE = "BATCH_REFERENCE";
        public const string CARDHOLDER_ADDRESS = "CARDHOLDER_ADDRESS";
        public const string CARDHOLDER_ZIPCODE = "CARDHOLDER_ZIPCODE";
        public const string CARD_HASH_COLLECTION = "CARD_HASH_COLLECTION";
        public const string CARD_NOTIFICATION_EVENTS = "CARD_NOTIFICATION_EVENTS";
        public const string CARD_SCHEME_ID = "CARD_SCHEME_ID";
        public const string CARD_STATUS = "CARD_STATUS";
        public const string CHIPDNA_STATUS = "CHIPDNA_STATUS";
        public const string CLOSE_TRANSACTION = "CLOSE_TRANSACTION";
        public const string CONFIGURATION_UPDATE_SCHEDULE = "CONFIGURATION_UPDATE_SCHEDULE";
        public const string CREDENTIAL_ON_FILE_FIRST_STORE = "CREDENTIAL_ON_FILE_FIRST_STORE";
        public const string CREDENTIAL_ON_FILE_REASON = "CREDENTIAL_ON_FILE_REASON";
        public const string DATA = "DATA";
        public const string DCC = "DCC";
        public const string DEFERRED_AUTHORIZATION_APPROVED = "DEFERRED_AUTHORIZATION_APPROVED";
        public const string ERROR = "ERROR";
        public const string ERRORS = "ERRORS";
        public const string ERROR_DESCRIPTION = "ERROR_DESCRIPTION";
        public const string EXPIRY_DATE = "EXPIRY_DATE";
        public const string FORCE_DECLINE = "FORCE_DECLINE";
        public const string GRATUITY = "GRATUITY";
        public const string IDLE_MESSAGE = "IDLE_MESSAGE";
        public const string MERCHANT_DATA = "MERCHANT_DATA";
        public const string NOTIFICATION = "NOTIFICATION";
        public const string PAN_KEY_ENTRY = "PAN_KEY_ENTRY";
        public const string PAN_MASKED = "PAN_MASKED";
        public const string PAYMENT_DEVICE_IDENTIFIER = "PAYMENT_DEVICE_IDENTIFIER";
        public const string PAYMENT_DEVICE_STATUS = "PAYMENT_DEVICE_STATUS";
        public const string PAYMENT_PLATFORM_STATUS = "PAYMENT_PLATFORM_STATUS";
        public const string PIN_BLOCK_PRESENT = "PIN_BLOCK_PRESENT";
        public const string RECEIPT_DATA = "RECEIPT_DATA";
        public const string REFERENCE = "REFERENCE";
        public const string REQUEST_QUEUE_STATUS = "REQUEST_QUEUE_STATUS";
        public const string REQUEST_QUEUE_TYPE = "REQUEST_QUEUE_TYPE";
        public const string REQUEST_QUEUE_RUN_FAILED = "REQUEST_QUEUE_RUN_FAILED";
        public const string REQUEST_QUEUE_RUN_SUCCEEDED = "REQUEST_QUEUE_RUN_SUCCEEDED";
        public const string REQUEST_QUEUE_RUN_TOTAL = "REQUEST_QUEUE_RUN_TOTAL";
        public const string RUN_QUEUE_FAILED_TRANSACTIONS_FROM_DATE = "RUN_QUEUE_FAILED_TRANSACTIONS_FROM_DATE";
        public const string SALE_DATE_TIME = "SALE_DATE_TIME";
        public const string SALE_REFERENCE = "SALE_REFERENCE";
        public const string SIGNATURE_VERIFICATION_REQUIRED = "SIGNATURE_VERIFICATION_REQUIRED";
        public const string SIGNATURE_VERIFICATION_RESULT = "SIGNATURE_VERIFICATION_RESULT";
        public const string TERMINATE_DISPLAY_MESSAGE = "TERMINATE_DISPLAY_MESSAGE";
        public const string TERMINATE_REASON = "TERMINATE_REASON";
        public const string TIPPING_SUPPORT = "TIPPING_SUPPORT";
        public const string TMS_REQUEST_TYPE = "TMS_REQUEST_TYPE";
        public const string TMS_STATUS = "TMS_STATUS";
        public const string TOTAL_AMOUNT = "TOTAL_AMOUNT";
        public const string TRANSACTION_ID = "TRANSACTION_ID";
        public const string TRANSACTION_RESULT = "TRANSACTION_RESULT";
        public const string TRANSACTION_TYPE = "TRANSACTION_TYPE";
        public const string UPDATE = "UPDATE";
        public const string UPDATE_TYPE = "UPDATE_TYPE";
        public const string VERSION_INFORMATION = "VERSION_INFORMATION";
        public const string VOICE_REFERRAL_APPROVED = "VOICE_REFERRAL_APPROVED";
        public const string VOICE_REFERRAL_TELEPHONE_NUMBER = "VOICE_REFERRAL_TELEPHONE_NUMBER";
        public const string VOICE_REFERRAL_VERIFICATION_SOURCE = "VOICE_REFERRAL_VERIFICATION_SOURCE";
        public const string VOID_REASON = "VOID_REASON";
    }
}
