/*
 * Holds the last approved transaction's reference for data binding and raises PropertyChanged only
 * on real changes. Assigning the reference also recomputes CanVoidTransaction, so callers never
 * set that flag separately.
 */
using System.ComponentModel;

namespace com.Zaltavex.ChipDnaClientGui.DataObjects
{
    public class LastApprovedTransaction : INotifyPropertyChanged
    {
        private string _transactionReference;
        private bool _canVoidTransaction;

        public event PropertyChangedEventHandler PropertyChanged;

        public string TransactionReference
        {
            get => _transactionReference;
            set
            {
                // Equal values return early, so rebinding the same reference raises no events.
                if (value == _transactionReference)
                {
                    return;
                }

                _transactionReference = value;
                OnPropertyChanged("TransactionReference");
                // A null or empty reference yields false. This runs after the reference's own
                // notification, so listeners see that change first.
                CanVoidTransaction = !string.IsNullOrEmpty(_transactionReference);
            }
        }

        public bool CanVoidTransaction
        {
            get => _canVoidTransaction;
            set
            {
                if (value == _canVoidTransaction)
                {
                    return;
                }

                _canVoidTransaction = value;
                OnPropertyChanged("CanVoidTransaction");
            }
        }

        void OnPropertyChanged(string propertyName)
        {
            // Copying the handler keeps an unsubscribe between the null check and the call from
            // invoking null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
