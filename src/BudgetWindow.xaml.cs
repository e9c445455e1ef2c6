/*
 * Lets the user edit a year's monthly budget for one type and item. The year, type and item combos
 * pick the key, LoadBudgets fills twelve BudgetRow lines from DataService, and Save_Click writes
 * them back. The _isLoading flag is shared by the loaders and Selection_Changed, so combos filled
 * in code reload the grid only once, at the end. Changing the type refills the item combo before
 * the budgets reload. The total below the grid is recomputed from _rows after each load and after
 * each cell edit.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class BudgetWindow : Window
    {
        /// <summary>
        /// While true, Selection_Changed does nothing, so filling the combos in code does not
        /// reload the budgets for every step.
        /// </summary>
        private bool _isLoading = false;

        /// <summary>
        /// _rows is both the grid's ItemsSource and what Save_Click reads, so cell edits land
        /// directly in these objects. Each load replaces the list rather than clearing it.
        /// </summary>
        private List<BudgetRow> _rows = new List<BudgetRow>();

        public BudgetWindow()
        {
            InitializeComponent();

            // Loading from the constructor means the combos and grid are filled before the window
            // is first shown.
            LoadInitialData();
        }

        private void LoadInitialData()
        {
            _isLoading = true;

            // The year list runs from 2022 to five years past the current year, and the current
            // year is preselected. For a current year Y the last entry is Y+5.
            int currentYear = System.DateTime.Now.Year;

            cmbYear.Items.Clear();

            for (int y = 2022; y <= currentYear + 5; y++)
            {
                cmbYear.Items.Add(y);
            }

            cmbType.Items.Clear();
            cmbType.Items.Add("支出");
            cmbType.Items.Add("収入");

            // Setting SelectedItem here raises Selection_Changed, which returns at once because
            // _isLoading is still true.
            cmbYear.SelectedItem = currentYear;
            cmbType.SelectedItem = "支出";

            // The item list depends on the selected type, so it can only be filled after the type
            // is set.
            LoadItems();

            // The flag is cleared before the single explicit load, so later user selections reload
            // normally.
            _isLoading = false;

            LoadBudgets();
        }

        /// <summary>
        /// Replaces the item list for the selected type and selects its first entry. With no type
        /// or no items the combo stays empty, and LoadBudgets then shows an empty grid.
        /// </summary>
        private void LoadItems()
        {
            cmbItem.Items.Clear();

            if (cmbType.SelectedItem == null)
            {
                return;
            }

            var items = DataService.LoadItems(cmbType.SelectedItem.ToString() ?? "");

            foreach (var item in items)
            {
                cmbItem.Items.Add(item);
            }

            // Selecting index 0 raises Selection_Changed. Both callers set _isLoading around this
            // method, so that event does not load budgets before the caller does.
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

            // A type change makes the item list stale, so items are refilled under the flag. The
            // one LoadBudgets call below then covers both the type and the item change.
            if (sender == cmbType)
            {
                _isLoading = true;
                LoadItems();
                _isLoading = false;
            }

            LoadBudgets();
        }

        private void LoadBudgets()
        {
            // A fresh list each time, so the grid never keeps rows from the previous year, type or
            // item.
            _rows = new List<BudgetRow>();

            if (cmbYear.SelectedItem == null ||
                cmbType.SelectedItem == null ||
                cmbItem.SelectedItem == null)
            {
                BudgetGrid.ItemsSource = _rows;
                UpdateTotal();
                return;
            }

            // The year combo holds the int values added in LoadInitialData, so this unboxing cast
            // matches.
            int year = (int)cmbYear.SelectedItem;
            string type = cmbType.SelectedItem.ToString() ?? "";
            string item = cmbItem.SelectedItem.ToString() ?? "";

            var budgets = DataService.LoadBudgets(year, type, item);

            // All twelve months are always listed; a month with no saved budget shows 0.
            for (int month = 1; month <= 12; month++)
            {
                decimal amount = 0;

                if (budgets.TryGetValue(month, out decimal value))
                {
                    amount = value;
                }

                _rows.Add(new BudgetRow { Month = month, Amount = amount });
            }

            BudgetGrid.ItemsSource = _rows;

            UpdateTotal();
        }

        private void UpdateTotal()
        {
            decimal total = 0;

            foreach (var row in _rows)
            {
                total += row.Amount;
            }

            // N0 prints the total with group separators and no decimals in the current culture.
            // For example, twelve months of 10000 show as 120,000.
            txtTotal.Text = $"{total:N0}";
        }

        private void BudgetGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // The edited value reaches the row only after this event, so the total is updated
            // afterwards.
            Dispatcher.BeginInvoke(new Action(UpdateTotal));
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is saved unless a year, a type and an item are all selected.
            if (cmbYear.SelectedItem == null ||
                cmbType.SelectedItem == null ||
                cmbItem.SelectedItem == null)
            {
                return;
            }

            // Commits a cell still being edited, so its value is saved too.
            BudgetGrid.CommitEdit(DataGridEditingUnit.Row, true);

            int year = (int)cmbYear.SelectedItem;
            string type = cmbType.SelectedItem.ToString() ?? "";
            string item = cmbItem.SelectedItem.ToString() ?? "";

            var monthlyAmounts = new Dictionary<int, decimal>();

            // All twelve rows are sent, so months left at 0 are stored as 0 rather than skipped.
            foreach (var row in _rows)
            {
                monthlyAmounts[row.Month] = row.Amount;
            }

            // Database errors are shown in a message box, not thrown, and the rows stay on screen
            // for another try.
            try
            {
                DataService.SaveBudgets(year, type, item, monthlyAmounts);

                MessageBox.Show(
                    "予算を保存しました。",
                    "保存完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "予算の保存中にエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// Grid row for one month. Amount is the value the user edits, and MonthText is the month
    /// number with the month suffix used as the row label.
    /// </summary>
    public class BudgetRow
    {
        public int Month { get; set; }

        public string MonthText => $"{Month}月";

        public decimal Amount { get; set; }
    }
}
