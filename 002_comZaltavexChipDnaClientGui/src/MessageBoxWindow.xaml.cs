/*
 * Shows a message dialog. The constructor stores its title, text and button mode, and the Loaded
 * handler applies them to the XAML controls. Each button handler reports the answer through
 * DialogResult, which closes the window and requires that it was opened with ShowDialog.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace com.Zaltavex.ChipDnaClientGui
{
    public partial class MessageBoxWindow : MetroWindow
    {
        private readonly string _title;
        private readonly string _message;
        private readonly MessageBoxButton _messageBoxButton;

        #pragma warning disable 0649
        /// <summary>
        /// The owner and the stored values are set here, but they reach the controls only later, in
        /// the Loaded handler.
        /// </summary>
        public MessageBoxWindow(Window owner, string title, string message, MessageBoxButton messageBoxButton)
        {
            Owner = owner;
            
            _title = title;
            _message = message;
            _messageBoxButton = messageBoxButton;
            
            InitializeComponent();
        }
        #pragma warning restore 0649

        /// <summary>
        /// Both branches set every button's IsEnabled and Visibility explicitly, so the result does
        /// not depend on the XAML defaults.
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Title = _title;
            
            textBlockMessage.Text = _message;

            // Only YesNo gets the two-button layout. OK, OKCancel and YesNoCancel all get the
            // single OK button.
            if (_messageBoxButton == MessageBoxButton.YesNo)
            {
                buttonOK.IsEnabled = false;
                // Hidden, unlike Collapsed, keeps the button's layout space.
                buttonOK.Visibility = Visibility.Hidden;
                
                buttonYes.IsEnabled = true;
                buttonYes.Visibility = Visibility.Visible;
                
                buttonNo.IsEnabled = true;
                buttonNo.Visibility = Visibility.Visible;
            }
            else
            {
                buttonOK.IsEnabled = true;
                buttonOK.Visibility = Visibility.Visible;
            
                buttonYes.IsEnabled = false;
                buttonYes.Visibility = Visibility.Hidden;
            
                buttonNo.IsEnabled = false;
                buttonNo.Visibility = Visibility.Hidden;
            }
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        
        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window without a button also makes ShowDialog return false, so the
            // caller cannot tell that apart from No.
            DialogResult = false;
        }

        /// <summary>
        /// OK reports true, the same as Yes, so a caller can test one result in both modes.
        /// </summary>
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
