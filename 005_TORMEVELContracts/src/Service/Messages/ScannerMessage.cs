/*
 * Message whose only property defaults to the string 'someThing' on construction.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
    public class ScannerMessage : KioskMessageBase
    {
        public ScannerMessage()
        {
            SomeMessageProperty = "someThing";
        }

        public string SomeMessageProperty { get; set; }
    }
}
