/*
 * Window that shows status log entries: it sets the owner, builds the XAML, then hands the
 * caller's collection to statusView.
 */
using System.Collections.ObjectModel;
using System.Windows;
using com.Zaltavex.ChipDnaClientGui.DataObjects;
using MahApps.Metro.Controls;

namespace com.Zaltavex.ChipDnaClientGui
{
    /// <summary>
    /// Interaction logic for StatusWindow.xaml
    /// </summary>
    public partial class StatusWindow : MetroWindow
    {
        public StatusWindow(Window owner, ObservableCollection<StatusLogEntry> statusList)
        {
            Owner = owner;
            InitializeComponent();

            // Must follow InitializeComponent, which creates statusView.
            statusView.SetItemSource(statusList);
        }

        #region Events
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }
        #endregion
    }
}
