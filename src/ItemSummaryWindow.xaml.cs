/*
 * For a chosen year, type and item, shows the annual totals and a twelve-row monthly breakdown of
 * amount, tax-excluded amount and tax, taken from the entries DataService loads. Changing the type
 * reloads the item list and then the summary, while changing the year or item only recomputes the
 * summary. Each recompute reads all entries again and scans them once for every month. Printing
 * hands the three current selections to PrintService.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class ItemSummaryWindow : Window
    {
        public ItemSummaryWindow(int selectedYear)
        {
            InitializeComponent();

            int currentYear = DateTime.Now.Year;

            // Years run from 2022 to five years past the current one, so a current year of 2025
            // gives 2022 to 2030. A selectedYear outside this range leaves no year selected, and
            // LoadSummary then shows nothing.
            for (int year = 2022; year <= currentYear + 5; year++)
            {
                cmbYear.Items.Add(year);
            }

            cmbYear.SelectedItem = selectedYear;

            cmbType.Items.Add("支出");
            cmbType.Items.Add("収入");

            cmbType.SelectedItem = "支出";

            // Called directly once all three selections are set, so the first summary appears;
            // LoadSummary returns early while any selection is null.
            LoadItems();
            LoadSummary();
        }

        private void LoadItems()
        {
            if (cmbType.SelectedItem == null)
                return;

            string selectedType =
                cmbType.SelectedItem.ToString();

            List<string> items =
                DataService.LoadItems(selectedType);

            // Clearing drops the item selection. The first item is then selected, or none if the
            // type has no items, in which case LoadSummary returns early and the previous figures
            // stay on screen.
            cmbItem.Items.Clear();

            foreach (string item in items)
            {
                cmbItem.Items.Add(item);
            }

            if (cmbItem.Items.Count > 0)
            {
                cmbItem.SelectedIndex = 0;
            }
        }

        private void LoadSummary()
        {
            if (cmbYear.SelectedItem == null)
                return;

            if (cmbType.SelectedItem == null)
                return;

            if (cmbItem.SelectedItem == null)
                return;

            // The combo box holds boxed ints added in the constructor, so the unboxing cast
            // matches them.
            int selectedYear =
                (int)cmbYear.SelectedItem;

            string selectedType =
                cmbType.SelectedItem.ToString();

            string selectedItem =
                cmbItem.SelectedItem.ToString();

            var entries = DataService.LoadEntries();

            decimal annualTotal = 0;
            decimal annualTaxExcluded = 0;
            decimal annualTax = 0;

            var monthlyList = new List<object>();

            // A row is added for every month even when nothing matches, giving twelve rows with
            // zeros where there are no entries.
            for (int month = 1; month <= 12; month++)
            {
                decimal monthlyAmount = 0;
                decimal monthlyTaxExcluded = 0;
                decimal monthlyTax = 0;

                foreach (var entry in entries)
                {
                    if (entry.Date.Year != selectedYear)
                        continue;

                    if (entry.Date.Month != month)
                        continue;

                    if (entry.Type != selectedType)
                        continue;

                    // Type and item are matched by exact, case-sensitive string equality.
                    if (entry.Item != selectedItem)
                        continue;

                    monthlyAmount += entry.Amount;
                    monthlyTaxExcluded += entry.TaxExcludedAmount;
                    monthlyTax += entry.TaxAmount;
                }

                // The annual figures are sums of the monthly ones, so they always agree with the
                // grid rows.
                annualTotal += monthlyAmount;
                annualTaxExcluded += monthlyTaxExcluded;
                annualTax += monthlyTax;

                // Anonymous row objects, exposing Month, Amount, TaxExcludedAmount and TaxAmount
                // for the grid to display.
                monthlyList.Add(new
                {
                    Month = month + "月",
                    Amount = monthlyAmount,
                    TaxExcludedAmount = monthlyTaxExcluded,
                    TaxAmount = monthlyTax
                });
            }

            // N0 rounds to a whole number and adds the culture's group separator, so 12345.6 is
            // shown as 12,346 円.
            txtAnnualTotal.Text =
                annualTotal.ToString("N0") + " 円";

            txtAnnualTaxExcluded.Text =
                annualTaxExcluded.ToString("N0") + " 円";

            txtAnnualTax.Text =
                annualTax.ToString("N0") + " 円";

            dgMonthly.ItemsSource = monthlyList;
        }

        private void cmbYear_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            LoadSummary();
        }

        private void cmbType_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // Items are reloaded before the summary, so the summary uses the new type's first
            // item.
            LoadItems();
            LoadSummary();
        }

        private void cmbItem_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            LoadSummary();
        }

        private void Print_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Only the three selections are passed to PrintService; the totals computed in this
            // window are not.
            if (cmbYear.SelectedItem == null ||
                cmbType.SelectedItem == null ||
                cmbItem.SelectedItem == null)
            {
                MessageBox.Show(
                    "印刷する項目を選択してください。",
                    "印刷",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            int selectedYear =
                (int)cmbYear.SelectedItem;

            string selectedType =
                cmbType.SelectedItem.ToString();

            string selectedItem =
                cmbItem.SelectedItem.ToString();

            PrintService.PrintItemSummary(
                selectedYear,
                selectedType,
                selectedItem);
        }

        private void Close_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
