/*
 * Extension methods that map the one-character codes in a receipt's authorisation data to
 * verification-method and card-entry enums, ignoring letter case.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands
{
public static class PrintRequestTypeExtensions
{
public static Results.CardholderVerificationMethod GetCvm(this PrintRequestType receipt)
{
switch (receipt?.ReceiptData?.AuthorisationData?.IdMethod?.ToUpper())
{
case "@":
return Results.CardholderVerificationMethod.Signature;
case "A":
return Results.CardholderVerificationMethod.Pin;
case "/":
return Results.CardholderVerificationMethod.NoCvmRequired;
case "-":
return Results.CardholderVerificationMethod.None;
case "B":
return Results.CardholderVerificationMethod.SignatureAndPin;
}
// Reached for a null receipt, a missing IdMethod or any code not listed above.
return Results.CardholderVerificationMethod.Failed;
}

public static Results.CardEntryMode GetCardEntryMode(this PrintRequestType receipt)
{
switch (receipt?.ReceiptData?.AuthorisationData?.PosEntryMode?.ToUpper())
{
case "C": return Results.CardEntryMode.Chip;
case "D": return Results.CardEntryMode.MagneticStripe;
case "K": return Results.CardEntryMode.Contactless;
// D and M both map to magnetic stripe.
case "M": return Results.CardEntryMode.MagneticStripe;
}
// A null receipt, a missing entry mode or an unlisted code gives Unknown.
return Results.CardEntryMode.Unknown;
}
}
}
