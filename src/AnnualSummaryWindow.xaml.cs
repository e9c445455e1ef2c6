/*
 * Computes and displays one year's summary from stored data. The constructor fills the year combo
 * box and runs LoadSummary. LoadSummary fetches all book entries, bad debt records and recovery
 * records from DataService. It totals the selected year's income, expenses, settlement states, bad
 * debts and recoveries with their tax, and writes the totals to the text fields. It also builds a
 * twelve-row monthly table that starts from the stored opening balance, with each month's closing
 * balance carried into the next. Changing the year recomputes everything, and the other buttons
 * open detail windows, print, or close.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class AnnualSummaryWindow : Window
    {
        public AnnualSummaryWindow(
            int selectedYear)
        {
            InitializeComponent();

            int currentYear =
                DateTime.Now.Year;

            // The list always starts at 2022 and ends five years after the current year.
            for (
                int year = 2022;
                year <= currentYear + 5;
                year++)
            {
                cmbYear.Items.Add(
                    year);
            }

            // Items are boxed ints, so a selectedYear outside the list matches no item and leaves
            // the selection empty. LoadSummary then returns without filling any field.
            cmbYear.SelectedItem =
                selectedYear;

            LoadSummary();
        }

        private void LoadSummary()
        {
            if (cmbYear.SelectedItem
                == null)
            {
                return;
            }

            // The cast relies on every combo item being an int, as added in the constructor.
            int year =
                (int)
                cmbYear.SelectedItem;

            // Each call fetches all three lists again from DataService instead of keeping them in
            // the window.
            List<BookEntry>
                entries =
                    DataService
                        .LoadEntries();

            List<BadDebtRecord>
                badDebts =
                    DataService
                        .LoadBadDebtRecords();

            List<BadDebtRecoveryRecord>
                recoveries =
                    DataService
                        .LoadBadDebtRecoveryRecords();

            decimal incomeAmount = 0;
            decimal incomeTax = 0;

            decimal expenseAmount = 0;
            decimal expenseTax = 0;

            decimal settledAmount = 0;
            decimal settledTax = 0;

            decimal unsettledAmount = 0;
            decimal unsettledTax = 0;

            decimal failedAmount = 0;
            decimal failedTax = 0;

            decimal badDebtAmount = 0;
            decimal badDebtTax = 0;

            decimal recoveryAmount = 0;
            decimal recoveryTax = 0;

            foreach (
                BookEntry entry
                in entries)
            {
                if (entry.Date.Year
                    != year)
                {
                    continue;
                }

                // Only entries whose Type is exactly 収入 or 支出 are counted. Any other type is
                // skipped both here and in the monthly table.
                if (entry.Type
                    == "収入")
                {
                    incomeAmount +=
                        entry.Amount;

                    incomeTax +=
                        entry.TaxAmount;

                    // Every income entry falls into exactly one settlement bucket. Any status
                    // other than 未決済 or 決済不能, including an empty or null one, counts as settled,
                    // so settled + unsettled + failed always equals incomeAmount.
                    if (
                        entry.SettlementStatus
                        == "未決済")
                    {
                        unsettledAmount
                            += entry.Amount;

                        unsettledTax
                            += entry.TaxAmount;
                    }
                    else if (
                        entry.SettlementStatus
                        == "決済不能")
                    {
                        failedAmount
                            += entry.Amount;

                        failedTax
                            += entry.TaxAmount;
                    }
                    else
                    {
                        settledAmount
                            += entry.Amount;

                        settledTax
                            += entry.TaxAmount;
                    }
                }
                else if (
                    entry.Type
                    == "支出")
                {
                    expenseAmount +=
                        entry.Amount;

                    expenseTax +=
                        entry.TaxAmount;
                }
            }

            // Bad debts and recoveries are filtered by their own dates and reported on their own
            // lines. They never change the opening, annual or year-end balances.
            foreach (
                BadDebtRecord badDebt
                in badDebts)
            {
                if (
                    badDebt.BadDebtDate.Year
                    == year)
                {
                    badDebtAmount +=
                        badDebt.GrossAmount;

                    badDebtTax +=
                        badDebt.TaxAmount;
                }
            }

            foreach (
                BadDebtRecoveryRecord recovery
                in recoveries)
            {
                if (
                    recovery.RecoveryDate.Year
                    == year)
                {
                    recoveryAmount +=
                        recovery.GrossAmount;

                    recoveryTax +=
                        recovery.TaxAmount;
                }
            }

            // A year with no stored opening balance starts from 0.
            decimal openingBalance =
                DataService.LoadYearOpeningBalance(year)
                ?? 0;

            // Balances use amounts only, not tax. For an opening balance of 100,000, income of
            // 50,000 and expenses of 30,000, annualBalance is 20,000 and yearEndBalance is
            // 120,000.
            decimal annualBalance =
                incomeAmount
                - expenseAmount;

            decimal yearEndBalance =
                openingBalance
                + annualBalance;

            // N0 rounds to whole units and uses the current culture's group separators.
            txtOpeningBalance.Text =
                $"{openingBalance:N0} 円";

            txtIncomeTotal.Text =
                $"{incomeAmount:N0} 円";

            txtExpenseTotal.Text =
                $"{expenseAmount:N0} 円";

            // 年度末繰越金 / 年間収支
            txtYearEndBalance.Text =
                $"{yearEndBalance:N0} 円";

            txtBalance.Text =
                $"年間収支 {annualBalance:N0} 円";

            txtSettledTotal.Text =
                $"{settledAmount:N0} 円";

            txtSettledTaxTotal.Text =
                $"消費税 {settledTax:N0} 円";

            txtUnsettledTotal.Text =
                $"{unsettledAmount:N0} 円";

            txtUnsettledTaxTotal.Text =
                $"消費税 {unsettledTax:N0} 円";

            txtFailedTotal.Text =
                $"{failedAmount:N0} 円";

            txtFailedTaxTotal.Text =
                $"消費税 {failedTax:N0} 円";

            txtBadDebtTotal.Text =
                $"{badDebtAmount:N0} 円";

            txtBadDebtTaxTotal.Text =
                $"消費税 {badDebtTax:N0} 円";

            txtBadDebtRecoveryTotal.Text =
                $"{recoveryAmount:N0} 円";

            txtBadDebtRecoveryTaxTotal.Text =
                $"{recoveryTax:N0} 円";

            txtAnnualIncomeTaxTotal.Text =
                $"{incomeTax:N0} 円";

            txtAnnualExpenseTaxTotal.Text =
                $"{expenseTax:N0} 円";

            // Repeats the bad debt and recovery tax totals already shown in their own tax fields
            // above.
            txtAnnualBadDebtTaxTotal.Text =
                $"{badDebtTax:N0} 円";

            txtAnnualBadDebtRecoveryTaxTotal.Text =
                $"{recoveryTax:N0} 円";

            var monthlyRows =
                new List<object>();

            // Seeded with the opening balance so the months chain from it. The monthly loop
            // filters the same entries by year, so December's closing balance equals
            // yearEndBalance.
            decimal runningMonthBalance =
                openingBalance;

            for (
                int month = 1;
                month <= 12;
                month++)
            {
                decimal monthlyIncome = 0;
                decimal monthlyIncomeTax = 0;

                decimal monthlyExpense = 0;
                decimal monthlyExpenseTax = 0;

                // Rescans the whole entry list once for each of the twelve months.
                foreach (
                    BookEntry entry
                    in entries)
                {
                    if (
                        entry.Date.Year
                            != year
                        ||
                        entry.Date.Month
                            != month)
                    {
                        continue;
                    }

                    if (entry.Type == "収入")
                    {
                        monthlyIncome += entry.Amount;
                        monthlyIncomeTax += entry.TaxAmount;
                    }
                    else if (entry.Type == "支出")
                    {
                        monthlyExpense += entry.Amount;
                        monthlyExpenseTax += entry.TaxAmount;
                    }
                }

                // For example, a previous balance of 10,000 with income of 5,000 and expenses of
                // 2,000 closes at 13,000. That value becomes the next month's PreviousBalance.
                decimal monthlyBalance =
                    runningMonthBalance
                    + monthlyIncome
                    - monthlyExpense;

                // The rows are anonymous objects, so any grid column binding must use these exact
                // property names.
                monthlyRows.Add(
                    new
                    {
                        Month = $"{month}月",
                        PreviousBalance = runningMonthBalance,
                        Income = monthlyIncome,
                        IncomeTax = monthlyIncomeTax,
                        Expense = monthlyExpense,
                        ExpenseTax = monthlyExpenseTax,
                        MonthEndBalance = monthlyBalance
                    });

                runningMonthBalance = monthlyBalance;
            }

            dgMonthly.ItemsSource =
                monthlyRows;
        }

        private void cmbYear_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // The selection can be null when no item matches. Ignoring it keeps the last displayed
            // summary.
            if (cmbYear.SelectedItem
                == null)
            {
                return;
            }

            LoadSummary();
        }

        private void ItemSummary_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (cmbYear.SelectedItem
                == null)
            {
                return;
            }

            int year =
                (int)
                cmbYear.SelectedItem;

            ItemSummaryWindow window =
                new ItemSummaryWindow(
                    year);

            window.Owner = this;

            // ShowDialog blocks until the child window closes, and Owner keeps the child window
            // above this one.
            window.ShowDialog();
        }

                /// <summary>
                /// Unlike the item summary, this window is opened without the selected year.
                /// </summary>
                private void TaxRateAnnualSummary_Click(
            object sender,
            RoutedEventArgs e)
        {
            TaxRateAnnualSummaryWindow window =
                new TaxRateAnnualSummaryWindow();

            window.Owner = this;

            window.ShowDialog();
        }

        private void Print_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (cmbYear.SelectedItem
                == null)
            {
                return;
            }

            int year =
                (int)
                cmbYear.SelectedItem;

            // Only the year is passed. The totals computed in this window are not handed over.
            PrintService.PrintAnnualSummary(
                year);
        }

        private void Close_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
