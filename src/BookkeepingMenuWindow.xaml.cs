/*
 * Shows the bookkeeping menu, where the user picks a year and opens each function as a modal
 * dialog owned by this window. The new entry, history, item summary and annual summary windows
 * receive the selected year. The carry-forward, budget, budget comparison and bad-debt windows
 * open without one.
 */
using System.Windows;

namespace VelviVex
{
    public partial class BookkeepingMenuWindow : Window
    {
        public BookkeepingMenuWindow()
        {
            InitializeComponent();

            // The year list runs from 2022 to five years past the current year. The items are
            // boxed ints, which is what the (int) casts in the click handlers unbox.
            int currentYear = System.DateTime.Now.Year;

            for (int y = 2022; y <= currentYear + 5; y++)
            {
                cmbYear.Items.Add(y);
            }

            cmbYear.SelectedItem = currentYear;
        }

        private void NewEntry_Click(object sender, RoutedEventArgs e)
        {
            // The selected year is passed at construction. Setting Owner before ShowDialog keeps
            // the dialog above this menu, and the call blocks until the dialog closes.
            var win = new NewEntryWindow((int)cmbYear.SelectedItem);
            win.Owner = this;
            win.ShowDialog();
        }

        private void InputHistory_Click(object sender, RoutedEventArgs e)
        {
            var win = new HistoryWindow((int)cmbYear.SelectedItem);
            win.Owner = this;
            win.ShowDialog();
        }

        private void ItemSummary_Click(object sender, RoutedEventArgs e)
        {
            var win = new ItemSummaryWindow((int)cmbYear.SelectedItem);
            win.Owner = this;
            win.ShowDialog();
        }

        private void AnnualSummary_Click(object sender, RoutedEventArgs e)
        {
            var win = new AnnualSummaryWindow((int)cmbYear.SelectedItem);
            win.Owner = this;
            win.ShowDialog();
        }

        private void CarryForward_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the handlers above, this window and those below are built without the
            // selected year.
            var win = new CarryForwardWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void Budget_Click(object sender, RoutedEventArgs e)
        {
            var win = new BudgetWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void BudgetComparison_Click(object sender, RoutedEventArgs e)
        {
            var win = new BudgetComparisonWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void BadDebt_Click(object sender, RoutedEventArgs e)
        {
            var win = new BadDebtWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void BadDebtHistory_Click(object sender, RoutedEventArgs e)
        {
            var win = new BadDebtHistoryWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void BadDebtRecovery_Click(object sender, RoutedEventArgs e)
        {
            var win = new BadDebtRecoveryWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void BadDebtRecoveryHistory_Click(object sender, RoutedEventArgs e)
        {
            var win = new BadDebtRecoveryHistoryWindow();
            win.Owner = this;
            win.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
