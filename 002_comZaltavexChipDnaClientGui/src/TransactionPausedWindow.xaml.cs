/*
 * Dialog for a paused transaction that binds to the given Transaction and closes with true on
 * Continue or false on End, which the caller reads as the ShowDialog result.
 */
using System.Windows;
using ChipDnaClient.DataObjects;
using MahApps.Metro.Controls;

namespace com.Zaltavex.ChipDnaClientGui
{
    /// <summary>
    /// Interaction logic for TransactionPausedWindow.xaml
    /// </summary>
    public partial class TransactionPausedWindow : MetroWindow
    {
        private readonly Transaction _transaction;

        public TransactionPausedWindow(Window owner, Transaction transaction)
        {
            Owner = owner;
            _transaction = transaction;
            InitializeComponent();
            // Set after InitializeComponent, so the window's bindings resolve against the passed
            // Transaction.
            DataContext = _transaction;
        }

        #region Event handlers
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void buttonContinue_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult also closes the dialog.
            DialogResult = true;
        }

        private void buttonEnd_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        #endregion
    }
}
