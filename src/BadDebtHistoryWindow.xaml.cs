/*
 * Lists recorded bad debts, newest first, and opens the recovery entry and recovery history
 * windows. The grid is filled from DataService when the window opens and again after the recovery
 * dialog closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class BadDebtHistoryWindow : Window
    {
        public BadDebtHistoryWindow()
        {
            InitializeComponent();
            LoadHistory();
        }

        private void LoadHistory()
        {
            // Records that share a date are ordered by Id, highest first.
            BadDebtHistoryGrid.ItemsSource = DataService.LoadBadDebtRecords()
                                          .OrderByDescending(x => x.BadDebtDate)
                                          .ThenByDescending(x => x.Id)
                                          .ToList();
        }

        private void RecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            BadDebtRecoveryWindow window = new BadDebtRecoveryWindow();
            window.Owner = this;
            window.ShowDialog();

            // ShowDialog returns only when the dialog closes, so the grid is reloaded after it is
            // done. Closing the recovery history window triggers no reload.
            LoadHistory();
        }

        private void RecoveryHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            BadDebtRecoveryHistoryWindow window = new BadDebtRecoveryHistoryWindow();
            window.Owner = this;
            window.ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
