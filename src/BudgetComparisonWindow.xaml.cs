/*
 * Compares monthly budgets with actual book entry totals for one year, type and item. Choosing a
 * type reloads the item list, and any selection change rebuilds twelve BudgetComparisonRow
 * objects, binds them to the grid and recomputes the totals. The _isLoading flag silences
 * Selection_Changed while the combo boxes are filled or changed in code, so a user change leads to
 * one comparison rather than one per update made in code.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class BudgetComparisonWindow : Window
    {
        /// <summary>
        /// Set while the combo boxes are filled or changed in code; Selection_Changed returns early
        /// while it is true.
        /// </summary>
        private bool _isLoading = false;

        /// <summary>
        /// Rows bound to ComparisonGrid. UpdateTotals sums this list, so it must be assigned before
        /// that call.
        /// </summary>
        private List<BudgetComparisonRow> _rows = new List<BudgetComparisonRow>();

        public BudgetComparisonWindow()
        {
            InitializeComponent();

            LoadInitialData();
        }

        private void LoadInitialData()
        {
            _isLoading = true;

            int currentYear = System.DateTime.Now.Year;

            cmbYear.Items.Clear();

            for (int y = 2022; y <= currentYear + 5; y++)
            {
                cmbYear.Items.Add(y);
            }

            cmbType.Items.Clear();
            cmbType.Items.Add("支出");
            cmbType.Items.Add("収入");

            cmbYear.SelectedItem = currentYear;
            cmbType.SelectedItem = "支出";

            // The flag is still set here, so selecting the first item inside LoadItems does not
            // start a comparison; the single comparison runs explicitly below.
            LoadItems();

            _isLoading = false;

            LoadComparison();
        }

        private void LoadItems()
        {
            cmbItem.Items.Clear();

            if (cmbType.SelectedItem == null)
            {
                return;
            }

            // When the type has no items, no item is selected and LoadComparison falls back to
            // ClearComparison.
            var items = DataService.LoadItems(cmbType.SelectedItem.ToString() ?? "");

            foreach (var item in items)
            {
                cmbItem.Items.Add(item);
            }

            if (cmbItem.Items.Count > 0)
            {
                cmbItem.SelectedIndex = 0;
            }
        }

        private void Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            if (sender == cmbType)
            {
                // Refilling cmbItem clears it and selects again, which would otherwise re-enter
                // this handler in the middle of the update.
                _isLoading = true;
                LoadItems();
                _isLoading = false;
            }

            LoadComparison();
        }

        private void LoadComparison()
        {
            if (cmbYear.SelectedItem == null ||
                cmbType.SelectedItem == null ||
                cmbItem.SelectedItem == null)
            {
                ClearComparison();
                return;
            }

            int year = (int)cmbYear.SelectedItem;
            string type = cmbType.SelectedItem.ToString() ?? "";
            string item = cmbItem.SelectedItem.ToString() ?? "";

            var budgets = DataService.LoadBudgets(year, type, item);
            var entries = DataService.LoadEntries();

            _rows = new List<BudgetComparisonRow>();

            for (int month = 1; month <= 12; month++)
            {
                decimal budget = 0;

                // A month with no stored budget counts as 0.
                if (budgets.TryGetValue(month, out decimal value))
                {
                    budget = value;
                }

                decimal actual = 0;

                // Every entry is scanned once per month. Actual is the sum of Amount over entries
                // whose year, month, type and item all match.
                foreach (var e in entries)
                {
                    if (e.Date.Year == year &&
                        e.Date.Month == month &&
                        e.Type == type &&
                        e.Item == item)
                    {
                        actual += e.Amount;
                    }
                }

                var row = new BudgetComparisonRow
                {
                    Month = month,
                    Budget = budget,
                    Actual = actual
                };

                _rows.Add(row);
            }

            ComparisonGrid.ItemsSource = _rows;

            UpdateTotals();
        }

        private void ClearComparison()
        {
            _rows = new List<BudgetComparisonRow>();

            ComparisonGrid.ItemsSource = _rows;

            txtBudgetTotal.Text = "0";
            txtActualTotal.Text = "0";
            txtDifferenceTotal.Text = "0";
        }

        private void UpdateTotals()
        {
            decimal budgetTotal = 0;
            decimal actualTotal = 0;

            foreach (var row in _rows)
            {
                budgetTotal += row.Budget;
                actualTotal += row.Actual;
            }

            // A positive value means actual exceeded budget: a budget of 50,000 against an actual
            // of 62,000 gives 12,000. N0 shows the totals without decimals, so any fractions are
            // rounded for display only.
            decimal difference = actualTotal - budgetTotal;

            txtBudgetTotal.Text = $"{budgetTotal:N0}";
            txtActualTotal.Text = $"{actualTotal:N0}";
            txtDifferenceTotal.Text = $"{difference:N0}";
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Printing does nothing, with no message, unless year, type and item are all selected.
            if (cmbYear.SelectedItem == null ||
                cmbType.SelectedItem == null ||
                cmbItem.SelectedItem == null)
            {
                return;
            }

            int year = (int)cmbYear.SelectedItem;
            string type = cmbType.SelectedItem.ToString() ?? "";
            string item = cmbItem.SelectedItem.ToString() ?? "";

            PrintService.PrintBudgetComparison(year, type, item);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    public class BudgetComparisonRow
    {
        public int Month { get; set; }

        /// <summary>
        /// Shows the month number with the 月 suffix, so 3 becomes "3月".
        /// </summary>
        public string MonthText => $"{Month}月";

        public decimal Budget { get; set; }

        public decimal Actual { get; set; }

        /// <summary>
        /// Follows the same sign rule as the totals: actual minus budget.
        /// </summary>
        public decimal Difference => Actual - Budget;
    }
}
