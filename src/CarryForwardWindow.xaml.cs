/*
 * Shows a year's month-by-month running balance. It starts from the year's opening balance, then
 * lists for each month the balance carried in, the income, the expense and the balance carried
 * out. LoadCarryForward rebuilds all rows whenever the year changes or an opening balance is
 * saved. One text box both displays the stored opening balance and takes new input for Save_Click.
 * _isLoading keeps the year combo's own filling from triggering extra loads.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class CarryForwardWindow : Window
    {
        /// <summary>
        /// While true, Selection_Changed does nothing, so filling the year combo in code does not
        /// reload for every step.
        /// </summary>
        private bool _isLoading = false;

        public CarryForwardWindow()
        {
            InitializeComponent();

            LoadInitialData();
        }

        private void LoadInitialData()
        {
            _isLoading = true;

            int currentYear = System.DateTime.Now.Year;

            cmbYear.Items.Clear();

            // The year range is the same as in the budget window: 2022 up to five years past the
            // current year.
            for (int y = 2022; y <= currentYear + 5; y++)
            {
                cmbYear.Items.Add(y);
            }

            cmbYear.SelectedItem = currentYear;

            _isLoading = false;

            LoadCarryForward();
        }

        private void Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            LoadCarryForward();
        }

        /// <summary>
        /// Computes the months the same way as PrintService.CreateCarryForwardDocument: every
        /// entry of the year counts, and a missing opening balance is treated as 0.
        /// </summary>
        private void LoadCarryForward()
        {
            if (cmbYear.SelectedItem == null)
            {
                return;
            }

            int year = (int)cmbYear.SelectedItem;

            // With ?? 0, a year with no saved opening balance starts from 0.
            decimal openingBalance = DataService.LoadYearOpeningBalance(year) ?? 0;

            // The box shows the balance with group separators, and Save_Click strips them before
            // parsing.
            txtOpeningBalance.Text = $"{openingBalance:N0}";

            // All entries are loaded once, then filtered in memory, so each of the twelve months
            // scans the full list.
            var entries = DataService.LoadEntries();

            var rows = new List<CarryForwardRow>();

            decimal carryForward = openingBalance;

            for (int month = 1; month <= 12; month++)
            {
                decimal income = 0;
                decimal expense = 0;

                foreach (var e in entries)
                {
                    if (e.Date.Year != year || e.Date.Month != month)
                    {
                        continue;
                    }

                    // Entries whose type is neither the income label nor the expense label are
                    // skipped and do not move the balance.
                    if (e.Type == "収入")
                    {
                        income += e.Amount;
                    }
                    else if (e.Type == "支出")
                    {
                        expense += e.Amount;
                    }
                }

                var row = new CarryForwardRow
                {
                    Month = month,
                    CarryForward = carryForward,
                    Income = income,
                    Expense = expense
                };

                rows.Add(row);

                // Each month's ending balance becomes the next month's carry-forward. For example,
                // an opening balance of 100,000 with January income 50,000 and expense 30,000 ends
                // January at 120,000, which starts February.
                carryForward = row.EndingBalance;
            }

            CarryForwardGrid.ItemsSource = rows;

            // After the loop, carryForward holds December's ending balance, which is the year-end
            // figure.
            txtYearEndBalance.Text = $"{carryForward:N0}";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (cmbYear.SelectedItem == null)
            {
                return;
            }

            // Commas are removed first so the balance shown as "#,##0" parses back.
            if (!decimal.TryParse(
                    txtOpeningBalance.Text.Replace(",", "").Trim(),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out decimal openingBalance))
            {
                MessageBox.Show("年度開始残高を正しく入力してください。");
                txtOpeningBalance.Focus();
                return;
            }

            // The reload recomputes every month from the new opening balance and reformats the
            // text box.
            DataService.SaveYearOpeningBalance((int)cmbYear.SelectedItem, openingBalance);

            LoadCarryForward();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (cmbYear.SelectedItem == null)
            {
                return;
            }

            // Printing reads the data again from the year, not from the rows on screen.
            PrintService.PrintCarryForward((int)cmbYear.SelectedItem);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// EndingBalance is computed, not stored, so it always follows the three amounts set on the
    /// row.
    /// </summary>
    public class CarryForwardRow
    {
        public int Month { get; set; }

        public string MonthText => $"{Month}月";

        public decimal CarryForward { get; set; }

        public decimal Income { get; set; }

        public decimal Expense { get; set; }

        public decimal EndingBalance => CarryForward + Income - Expense;
    }
}
