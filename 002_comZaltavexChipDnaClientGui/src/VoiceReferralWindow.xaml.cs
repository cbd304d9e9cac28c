/*
 * Modal dialog that shows a telephone number to call and collects an authorisation code,
 * validating it as it is set. Validation lives in the AuthCode setter: a valid value is stored
 * trimmed, clears Error and enables OK; an invalid one keeps the old value, records the message in
 * Error and disables OK.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace com.Zaltavex.ChipDnaClientGui
{
	/// <summary>
	/// Interaction logic for VoiceReferralWindow.xaml
	/// </summary>
	public partial class VoiceReferralWindow : MetroWindow, INotifyPropertyChanged, IDataErrorInfo
    {
		readonly string _telephoneNumber;
		/// <summary>
		/// Matches any character that is not an ASCII letter or digit, so one hit rejects the code;
		/// for example "AB 12" fails because Trim leaves its inner space.
		/// </summary>
		readonly Regex Reg = new Regex("[^0-9a-zA-Z]");

		string authCode = "";
		public string AuthCode {
            get {
				return authCode; 
			}
            set {
				try 
				{
					var c = value.Trim();
					if (string.IsNullOrEmpty(c))
						throw new ArgumentException("Auth Code is required");
					if (Reg.IsMatch(c))
						throw new ArgumentException("Auth Code can only contain letters and numbers");
					buttonOk.IsEnabled = true;
					authCode = value.Trim();
					Error = "";
					OnPropertyChanged("AuthCode");
				}
				catch(Exception ex) 
				{
					buttonOk.IsEnabled = false;
					Error = ex.Message;
				}
			}
        }

        public VoiceReferralWindow(Window owner, string telephoneNumber)
        {
			Owner = owner;
			_telephoneNumber = telephoneNumber;
			InitializeComponent();
			DataContext = this;
		}

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_telephoneNumber))
            {
                labelTelephoneNumber.Content = string.Format("Call: {0}", _telephoneNumber);
            }
        }

		private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
			AuthCode = textBoxAuthCode.Text;
			DialogResult = true;
		}

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
			// An empty string fails validation, so AuthCode keeps its last valid value and Error
			// gets the required message.
			AuthCode = "";
			DialogResult = false;
		}
        
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#region IDataErrorInfo

		public string Error { get; private set; }

		/// <summary>
		/// Every bound property reports the same text, whatever the last set recorded.
		/// </summary>
		public string this[string columnName] => Error;

		#endregion
	}
}
