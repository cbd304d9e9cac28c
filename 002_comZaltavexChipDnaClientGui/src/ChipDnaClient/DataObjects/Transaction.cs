/*
 * Holds the amount and reference entered for a card transaction, validates them in property
 * setters and exposes computed flags that say whether a sale or refund can start. Text typed into
 * AmountCurrent is pushed through the private Amount setter. That setter parses the text with the
 * current culture and, on failure, records an error under both names instead of throwing. The
 * setters of Amount, Reference, InProgress, RefundsEnabled, IsDisabled and DccTransaction call
 * RaiseActivePropertyChanges, because IsInactive, IsValid and the CanStart flags have no backing
 * fields and are recomputed on each read.
 */
using com.Zaltavex.ChipDnaClientGui.DataObjects;
using com.Zaltavex.ChipDnaClientGui.Properties;
using System;
using System.Globalization;

namespace ChipDnaClient.DataObjects
{
    public class Transaction : DataObjectBase
    {
        /// <summary>
        /// Number of zeros the constructor puts after the point in the starting amount; the
        /// setter's precision check uses the current culture's currency digits instead.
        /// </summary>
        private const int CurrencyExponent = 2;
        /// <summary>
        /// Longest Reference accepted; ReferenceDefault is not checked against it.
        /// </summary>
        private const int MaximumReferenceLength = 50;

        /// <summary>
        /// Raw amount text as last typed, kept even when it fails to parse, while _amount keeps the
        /// last valid value.
        /// </summary>
        private string _amountCurrent;
        private decimal _amount;
        private string _reference;
        private string _referenceDefault;
        private bool _inProgress;
        private bool _isDisabled;
        private bool _canUpdate;
        private bool _refundsEnabled;
        private bool _dccTransaction;

        /// <summary>
        /// Starts with a reference of ChipDNA- followed by twelve digits of year, month, day, hour,
        /// minute and second from the local clock. The amount starts as "1." plus CurrencyExponent
        /// zeros, "1.00", set through the validating setter; AmountCurrent stays null.
        /// </summary>
        public Transaction()
        {
            _canUpdate = true;
            ReferenceDefault = $"ChipDNA-{DateTime.Now:yyMMddHHmmss}";
            Amount = $"1.{"".PadRight(CurrencyExponent, '0')}";
        }

        public string AmountCurrent
        {
            get => _amountCurrent;
            set
            {
                // Clears this property's error before forwarding to Amount, because a failing
                // Amount setter writes its error back under AmountCurrent; swapping the order
                // would wipe that error. Retyping identical text does nothing, so validation does
                // not rerun.
                if (_amountCurrent != value)
                {
                    _amountCurrent = value;
                    ClearErrorInfo(nameof(AmountCurrent));
                    Amount = value;
                    OnPropertyChanged(nameof(AmountCurrent));
                }
            }
        }

        /// <summary>
        /// Counts digits after the point in the invariant text of the decimal, which keeps the
        /// parsed scale: 1.50m gives "1.50" and 2, and 3m gives 0.
        /// </summary>
        private static int NumDecimalPlaces(decimal number)
        {
            string[] split = number.ToString(CultureInfo.InvariantCulture).Split('.');

            if (split.Length > 1)
            {
                return split[1].Length;
            }

            return 0;
        }

        public string Amount
        {
            // Formats the last accepted amount with the invariant culture, so the point is always
            // '.' whatever culture parsed it.
            get => _amount.ToString(CultureInfo.InvariantCulture);
            // Each failed check throws, and the catch turns the message into error info on both
            // Amount and AmountCurrent, leaving _amount at its previous value; the finally
            // refreshes the derived flags whether or not the value was accepted.
            private set
            {
                try
                {
                    // The limit is on text length, not numeric size: "1234567.89" has ten
                    // characters and is rejected, while "123456.78" passes.
                    if (value.Length >= 10)
                    {
                        throw new ArgumentException(Resources.AmountValueTooLarge);
                    }
                    // Only digits, a decimal point and group separators in the current culture's
                    // symbols are allowed, so a leading sign or currency symbol fails to parse and
                    // negative amounts are rejected here.
                    var styles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;

                    if (!decimal.TryParse(value, styles, CultureInfo.CurrentCulture, out decimal amount))
                    {
                        throw new ApplicationException(Resources.AmountSpecifiedInvalid);
                    }

                    if(amount == decimal.Zero)
                    {
                        throw new ArgumentException("Amount cannot be zero.");
                    }

                    // With two currency digits, "1.005" parses with scale 3 and fails; "1.000"
                    // also fails because the parsed scale keeps the trailing zero.
                    if (NumDecimalPlaces(amount) > CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits)
                    {
                        throw new ApplicationException(Resources.AmountSpecifiedInvalid);
                    }

                    _amount = amount;

                    ClearErrorInfo(nameof(Amount));

                    OnPropertyChanged(nameof(Amount));
                }
                catch (Exception ex)
                {
                    SetErrorInfo(nameof(Amount), new ErrorInfo(value, ex.Message));
                    SetErrorInfo(nameof(AmountCurrent), new ErrorInfo(value, ex.Message));
                }
                finally
                {
                    RaiseActivePropertyChanges();
                }
            }
        }

        public string Reference
        {
            get => _reference;
            set
            {
                try
                {
                    // Only a changed value is checked; an over-long value leaves _reference as it
                    // was and records an error under Reference.
                    if (value != _reference)
                    {
                        if (value.Length > MaximumReferenceLength)
                        {
                            throw new ArgumentException($"The reference cannot exceed {MaximumReferenceLength} characters.");
                        }

                        _reference = value;
                        ClearErrorInfo(nameof(Reference));

                        OnPropertyChanged(nameof(Reference));
                    }
                }
                catch (Exception ex)
                {
                    SetErrorInfo(nameof(Reference), new ErrorInfo(value, ex.Message));
                }
                finally
                {
                    RaiseActivePropertyChanges();
                }
            }
        }

        public string ReferenceDefault
        {
            get => _referenceDefault;
            set
            {
                if (value != _referenceDefault)
                {
                    _referenceDefault = value;
                    OnPropertyChanged(nameof(ReferenceDefault));
                }
            }
        }

        /// <summary>
        /// Falls back to ReferenceDefault when Reference is null or empty.
        /// </summary>
        public string GetReference()
        {
            if (!string.IsNullOrEmpty(Reference))
            {
                return Reference;
            }

            return ReferenceDefault;
        }

        public bool IsInactive => !InProgress;

        public bool InProgress
        {
            // Reads false while IsDisabled is set, even when _inProgress is true; the setter
            // compares against the stored flag, not against this result.
            get
            {
                if (IsDisabled)
                { 
                    return false;
                }
                return _inProgress;
            }
            set
            {
                if (value != _inProgress)
                {
                    _inProgress = value;
                    OnPropertyChanged(nameof(InProgress));
                    RaiseActivePropertyChanges();

                    // Finishing a transaction re-enables CanUpdate; starting one leaves it
                    // unchanged.
                    if (!_inProgress)
                    {
                        CanUpdate = true;
                    }
                }
            }
        }

        public bool CanUpdate
        {
            get => _canUpdate;
            set
            {
                if (value != _canUpdate)
                {
                    _canUpdate = value;
                    OnPropertyChanged(nameof(CanUpdate));
                }
            }
        }

        /// <summary>
        /// Needs the object enabled, idle and with no recorded errors.
        /// </summary>
        public bool CanStartSaleTransaction
        {
            get
            {
                if (IsDisabled || InProgress)
                {
                    return false;
                }
                if (!IsValid)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Same checks as CanStartSaleTransaction, plus RefundsEnabled.
        /// </summary>
        public bool CanStartRefundTransaction
        {
            get
            {
                if (IsDisabled || InProgress)
                {
                    return false;
                }
                if (!IsValid)
                {
                    return false;
                }
                if (!RefundsEnabled)
                {
                    return false;
                }

                return true;
            }
        }

        public bool RefundsEnabled
        {
            get => _refundsEnabled;
            set
            {
                if (_refundsEnabled != value)
                {
                    _refundsEnabled = value;
                    OnPropertyChanged(nameof(RefundsEnabled));
                    RaiseActivePropertyChanges();
                }
            }
        }

        public bool IsValid
        {
            get
            {
                // Valid only when the inherited indexer returns null or empty for all three names.
                if (!string.IsNullOrEmpty(this["AmountCurrent"]) || 
                    !string.IsNullOrEmpty(this["Amount"]) || 
                    !string.IsNullOrEmpty(this["Reference"]))
                {
                    return false;
                }
                
                return true;
            }
        }

        public bool IsDisabled
        {
            get => _isDisabled;
            set
            {
                if (value != _isDisabled)
                {
                    _isDisabled = value;
                    OnPropertyChanged(nameof(IsDisabled));
                    // Also raised because the InProgress getter depends on this flag.
                    OnPropertyChanged(nameof(InProgress));
                    RaiseActivePropertyChanges();
                }
            }
        }

        public bool DccTransaction
        {
            get => _dccTransaction;
            set
            {
                if (_dccTransaction != value)
                {
                    _dccTransaction = value;
                    // The notification goes out under the name DCC_CheckBox, not DccTransaction.
                    OnPropertyChanged("DCC_CheckBox");

                    RaiseActivePropertyChanges();
                }
            }
        }

        /// <summary>
        /// Raises the four computed properties, which bindings only see change through these
        /// notifications.
        /// </summary>
        private void RaiseActivePropertyChanges()
        {
            OnPropertyChanged(nameof(IsInactive));
            OnPropertyChanged(nameof(CanStartSaleTransaction));
            OnPropertyChanged(nameof(CanStartRefundTransaction));
            OnPropertyChanged(nameof(IsValid));
        }
    }
}
