/*
 * Defines the two values, Ped and Pos, that tell where a voice referral process comes from; Ped is
 * 0, the default.
 */
using System.Windows;
using com.Zaltavex.ChipDnaClientGui.DataObjects;
using com.Zaltavex.ChipDnaClientGui.Helpers;
using Zaltavex.ChipDnaClientLib;
using Zaltavex.ChipDnaClientLib.Objects;
using Zaltavex.ChipDnaClientLib.Objects.Transactions;

namespace com.Zaltavex.ChipDnaClientGui
{
    public enum VoiceReferralProcessSource
    {
        Ped,
        Pos
    }
}
