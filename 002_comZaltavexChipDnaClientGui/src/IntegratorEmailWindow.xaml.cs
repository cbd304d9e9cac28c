/*
 * Dialog bound directly to the shared UserSettings from ConfigurationHelper; Enter saves them and
 * closes with the result of SaveSettings.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace com.Zaltavex.ChipDnaClientGui
{
    /// <summary>
    /// Interaction logic for IntergatorEmailWindow.xaml
    /// </summary>
    public partial class IntergatorEmailWindow : MetroWindow
    {
        private readonly DataObjects.UserSettings currentSettings;

        public IntergatorEmailWindow(Window owner)
        {
            Owner = owner;

            currentSettings = ConfigurationHelper.Instance.currentSettings;

            DataContext = currentSettings;
            InitializeComponent();
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void buttonEnter_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, so a false return from SaveSettings still
            // closes it, reporting false.
            DialogResult = currentSettings.SaveSettings();
        }
    }
}
