/*
 * Turns Baxi terminal event data into this library's result types. Both Error extensions pass the
 * event's result, rejection source and "category:code" reason to ResolveErrorCondition, which
 * returns an ErrorCondition. GetCvm and GetCardEntryMode read the verification method and the TCC
 * text of a local-mode event. GetStoreNumber finds a store number in receipt text.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BBS.BAXI;
using TORMEVEL.Integrations.Nets.Protocols.Results;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    public static class BaxiEventArgsExtensions
    {
        public static ErrorCondition Error(this LastFinancialResultEventArgs ev)
        {
            // Both overloads pass the same three fields, so both event kinds are classified by the
            // same rules.
            return ResolveErrorCondition(ev.Result, ev.RejectionSource, ev.RejectionReason);
        }

        public static ErrorCondition Error(this LocalModeEventArgs ev)
        {
            return ResolveErrorCondition(ev.Result, ev.RejectionSource, ev.RejectionReason);
        }

        /// <summary>
        /// The checks run in a fixed order and the first rule that matches wins. For example,
        /// result 2 with a null reason gives Refusal even when rejectionSource is 3. Source,
        /// category or code combinations that are not recognised throw ArgumentOutOfRangeException
        /// instead of returning a default.
        /// </summary>
        public static ErrorCondition ResolveErrorCondition(int result, int rejectionSource, string rejectionReason)
        {
            // Result = 2 is a generic failure code, which covers multiple different conditions 
            // the best way to determine the _correct_ condition seems to be if we see no message (most commonly on Refusal to start mag stripe/chip sequence)
            if (result == 2 && string.IsNullOrEmpty(rejectionReason))
            {
                return ErrorCondition.Refusal;
            }

            // Source 0 gives None whatever the reason text holds, as long as the result-2 rule
            // above did not apply.
            if (rejectionSource == 0)
            {
                return ErrorCondition.None;
            }

            // A reason with no colon, such as "Declined", cannot be split, so it maps to Undefined
            // for every nonzero source.
            if (rejectionReason == null || !rejectionReason.Contains(":"))
            {
                return ErrorCondition.Undefined;
            }

            // Only the first two parts are read, so "3:1:extra" is handled as category 3, code 1.
            var splitReason = rejectionReason.Split(':');

            // int.Parse throws FormatException on a part that is not a number, including the empty
            // second part of "3:".
            var category = int.Parse(splitReason[0]);
            var code = int.Parse(splitReason[1]);
            
            switch (rejectionSource)
            {
                case 1: //Terminal rejection
                {
                    // Only categories 1 and 2 are accepted here, and the code part is not
                    // consulted.
                    switch (category)
                    {
                        case 1:
                            return ErrorCondition.Busy;
                        case 2:
                            return ErrorCondition.Cancel;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(rejectionReason), rejectionReason,
                                "category not within defined range [1,2]");
                    }
                }
                case 3: //Card Rejection
                {
                    switch (category)
                    {
                        case 1:
                            return ErrorCondition.Busy;
                        case 2:
                            return ErrorCondition.Cancel;
                        case 3:
                            // Worked example: reason "3:6" from source 3 gives category 3, code 6,
                            // which returns InvalidCard, while "3:8" returns DeviceOut.
                            switch (code)
                            {
                                case 0:
                                    return ErrorCondition.Refusal;
                                case 1:
                                    return ErrorCondition.InvalidCard;
                                case 2:
                                case 3:
                                case 4:
                                case 5:
                                    return ErrorCondition.Refusal;
                                case 6:
                                case 7:
                                    return ErrorCondition.InvalidCard;
                                case 8:
                                    return ErrorCondition.DeviceOut;
                                default:
                                    throw new ArgumentOutOfRangeException(nameof(rejectionReason), rejectionReason,
                                        "code not within defined range [0,8]");
                            }
                        case 4:
                            return ErrorCondition.MessageFormat;
                        case 5:
                            return ErrorCondition.Cancel;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(rejectionReason), rejectionReason,
                                "category not within defined range [1,5]");
                    }
                }
                // Handling categories: Host - Online approval host, Host - Offline approval host
                case 4:
                case 5:
                {
                    // Any other pair from sources 4 or 5, such as "1:5", throws.
                    if (category == 1 && code == 0)
                    {
                       return ErrorCondition.Refusal;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(nameof(rejectionReason), rejectionReason,
                            "Undefined category/code combination");
                    }
                }
                // This is reached only when the reason contains a colon, because source 2 without
                // one has already returned Undefined above.
                case 2: //Other
                {
                    return ErrorCondition.Undefined;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException(nameof(rejectionSource), rejectionSource,
                        "Value not within defined range [1,5]");
                }
            }
        }

        public static CardholderVerificationMethod GetCvm(this LocalModeEventArgs ev)
        {
            // A null event makes the switch value null. Null matches no case and falls to default,
            // which returns Failed, as does any value other than 0, 1 or 2.
            switch (ev?.VerificationMethod)
            {
                //Offline PIN, Online PIN
                case 0:
                {
                    return CardholderVerificationMethod.Pin;
                }
                //Signature
                case 1:
                {
                    return CardholderVerificationMethod.Signature;
                }
                //None
                case 2:
                {
                    return CardholderVerificationMethod.None;
                }
                //Failed
                default:
                {
                    return CardholderVerificationMethod.Failed;
                }
            }
        }

        public static CardEntryMode GetCardEntryMode(this LocalModeEventArgs ev)
        {
            // A null event or an empty TCC gives Unknown before ToUpper is reached.
            if (string.IsNullOrEmpty(ev?.TCC))
            {
                return CardEntryMode.Unknown;
            }

            // Only the first character decides, and case does not matter: "dxx" gives
            // MagneticStripe and "i..." gives Chip.
            switch (ev.TCC.ToUpper().First())
            {
                //Magnetic stripe
                case 'D':
                {
                    return CardEntryMode.MagneticStripe;
                    
                }
                //Chip
                case 'I':
                {
                    return CardEntryMode.Chip;
                }
                default:
                {
                    return CardEntryMode.Unknown;
                }
            }
        }

        public static string GetStoreNumber(this string receipt)
        {
            // Matches a line that starts with "BUTIKSNR: " or "Sted: ", then 1 to 12 digits, then
            // a line break with an optional carriage return. A last line with no newline does not
            // match, and neither does a value of 13 or more digits.
            var storeIdRegex = new Regex(@"^((BUTIKSNR)|(Sted)): (?<storeId>\d{1,12})\r??\n", RegexOptions.Multiline);
            // A null receipt makes Regex.Match throw ArgumentNullException. Only the first
            // matching line is used.
            var storeIdMatch = storeIdRegex.Match(receipt);
    
            if (!storeIdMatch.Success || !storeIdMatch.Groups["storeId"].Success)
            {
                return null;
            }

            // The digits are returned as text, so leading zeros are kept: "Sted: 00123\n" gives
            // "00123".
            return storeIdMatch.Groups["storeId"].Value;
        }
    }
}
