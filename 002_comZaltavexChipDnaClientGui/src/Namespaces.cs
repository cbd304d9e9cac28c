// Namespaces that VoiceReferralProcessSource.cs names in its usings but takes nothing from.
namespace Zaltavex.ChipDnaClientLib.Objects.Transactions
{
}

namespace com.Zaltavex.ChipDnaClientGui.Helpers
{
}
