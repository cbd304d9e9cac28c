/*
 * Dialog for editing the shared UserSettings in place, with a way back to the values it opened
 * with. The constructor copies each edited setting into the old* fields before binding the window
 * to that same object. OK saves and closes with the save result. Cancel, a failed save or any
 * close that leaves DialogResult not true copies the snapshot back through RestoreSettings.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace com.Zaltavex.ChipDnaClientGui
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : MetroWindow
    {
        /// <summary>
        /// These initial values are overwritten by the constructor before anything reads them.
        /// </summary>
        private readonly string oldTerminalId = string.Empty;
        private readonly string oldServerAddress = string.Empty;
        private readonly int oldServerPort = -1;
        private readonly string oldReceiptLocation = string.Empty;
        private string oldLogSize = string.Empty;
        private readonly string oldTimeOut = string.Empty;
        private readonly bool oldRefundEnabled = true;
        private readonly string oldMerchantStreetAddress = string.Empty;
        private readonly string oldMerchantCityStateZip = string.Empty;
        private readonly string oldMerchantPhoneNumber = string.Empty;
        private readonly string oldMerchandiseDescription = string.Empty;

        public SettingsWindow(Window owner)
        {
            Owner = owner;
            InitializeComponent();

            // sets parameters
            CurrentSettings = ConfigurationHelper.Instance.currentSettings;

            
            // Snapshot taken before DataContext is set, so no binding has written to the settings
            // yet.
            oldTerminalId = CurrentSettings.TerminalId;
            oldServerAddress = CurrentSettings.ServerAddress;
            oldServerPort = CurrentSettings.ServerPort;
            oldReceiptLocation = CurrentSettings.ReceiptLocation;
            oldLogSize = CurrentSettings.MaxLogSize;
            oldTimeOut = CurrentSettings.ChipDnaTimeout;
            oldRefundEnabled = CurrentSettings.RefundsEnabled;
            oldMerchantStreetAddress = CurrentSettings.MerchantStreetAddress;
            oldMerchantCityStateZip = CurrentSettings.MerchantCityStateZip;
            oldMerchantPhoneNumber = CurrentSettings.MerchantPhoneNumber;
            oldMerchandiseDescription = CurrentSettings.MerchandiseDescription;

            // Bindings write straight into the shared UserSettings, so edits are live for every
            // holder of currentSettings until the window closes.
            DataContext = CurrentSettings;
            
        }

        #region Properties
        public DataObjects.UserSettings CurrentSettings { get; set; }
        #endregion

        #region Private methods
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // A false return makes DialogResult false, which closes the window; OnClosing then
            // restores the snapshot, so a failed save discards the edits.
            DialogResult = CurrentSettings.SaveSettings();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // put old settings back
            RestoreSettings();
            // Setting DialogResult closes the window, so OnClosing runs RestoreSettings again with
            // the same snapshot.
            DialogResult = false;
        }

        /// <summary>
        /// Writes each snapshot field back through the settings' setters, reverting in-place edits
        /// without saving them.
        /// </summary>
        private void RestoreSettings()
        {
            CurrentSettings.TerminalId = oldTerminalId;
            CurrentSettings.ServerAddress = oldServerAddress;
            CurrentSettings.ServerPort = oldServerPort;
            CurrentSettings.ReceiptLocation = oldReceiptLocation;
            CurrentSettings.MaxLogSize = oldLogSize;
            CurrentSettings.ChipDnaTimeout = oldTimeOut;
            CurrentSettings.RefundsEnabled = oldRefundEnabled;
            CurrentSettings.MerchantStreetAddress = oldMerchantStreetAddress;
            CurrentSettings.MerchantCityStateZip = oldMerchantCityStateZip;
            CurrentSettings.MerchantPhoneNumber = oldMerchantPhoneNumber;
            CurrentSettings.MerchandiseDescription = oldMerchandiseDescription;
        }

        /// <summary>
        /// Calls the base first so Closing handlers can cancel; restores only when the close goes
        /// ahead without a successful OK, which includes the title-bar close button.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!e.Cancel && DialogResult != true)
            {
                RestoreSettings();
            }
        }

        private void buttonBrowseLocation_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            // Only an OK result changes ReceiptLocation; cancelling the folder picker keeps the
            // current path.
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                CurrentSettings.ReceiptLocation = folderBrowserDialog.SelectedPath;
            }
        }

        #endregion
    }
}
