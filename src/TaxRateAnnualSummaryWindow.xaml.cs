/*
 * Builds a per-year table of income and expense totals, split into standard 10%, reduced 8%,
 * non-taxable and out-of-scope rows. Choosing a year loads all book entries and keeps those dated
 * in that year. Each entry, or each tax detail of a mixed-rate entry, is routed to a row by rate
 * or category name. Gross and tax amounts then accumulate by entry type, and the finished list
 * becomes the grid's source. Printing passes only the chosen year to the print service.
 */
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace VelviVex;

public partial class TaxRateAnnualSummaryWindow : Window
{
    public TaxRateAnnualSummaryWindow()
    {
        InitializeComponent();

        LoadYears();
    }

    private void LoadYears()
    {
        cmbYear.Items.Clear();

        int currentYear = DateTime.Today.Year;

        // The list runs from a fixed 2022 to five years past the current year; in 2025, for
        // example, it holds 2022 through 2030.
        for (int year = 2022; year <= currentYear + 5; year++)
        {
            cmbYear.Items.Add(year);
        }

        cmbYear.SelectedItem = currentYear;
    }

    private void cmbYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cmbYear.SelectedItem == null)
        {
            return;
        }

        LoadSummary();
    }

    private void LoadSummary()
    {
        if (cmbYear.SelectedItem == null)
        {
            return;
        }

        // Items were added as boxed ints, so this unboxing cast matches their type.
        int targetYear = (int)cmbYear.SelectedItem!;

        // Row order matters, because FindRow picks rows by index 0 to 3.
        List<TaxRateSummaryRow> rows = new List<TaxRateSummaryRow>
    {
        new TaxRateSummaryRow { TaxCategory = "標準税率 10%" },
        new TaxRateSummaryRow { TaxCategory = "軽減税率 8%" },
        new TaxRateSummaryRow { TaxCategory = "非課税" },
        new TaxRateSummaryRow { TaxCategory = "対象外" }
    };

        List<BookEntry> entries = DataService.LoadEntries()
            .Where(x => x.Date.Year == targetYear)
            .ToList();

        foreach (BookEntry entry in entries)
        {
            // Mixed-rate entries are split into per-rate details, and each detail's own gross and
            // tax amounts are used instead of the entry totals, so each part lands in its own row.
            if (entry.TaxCategory == "混合税率")
            {
                List<BookEntryTaxDetail> details = DataService.LoadBookEntryTaxDetails(entry.Id);

                foreach (BookEntryTaxDetail detail in details)
                {
                    TaxRateSummaryRow? targetRow = FindRow(rows, detail.TaxCategory, detail.TaxRate);

                    if (targetRow == null)
                    {
                        // Details with no matching rate or category are left out of the summary.
                        continue;
                    }

                    AddAmount(
                        targetRow,
                        entry.Type,
                        detail.GrossAmount,
                        detail.TaxAmount
                    );
                }
            }
            else
            {
                TaxRateSummaryRow? targetRow = FindRow(rows, entry.TaxCategory, entry.TaxRate);

                if (targetRow == null)
                {
                    continue;
                }

                AddAmount(
                    targetRow,
                    entry.Type,
                    entry.Amount,
                    entry.TaxAmount
                );
            }
        }

        dgTaxRateSummary.ItemsSource = rows;
    }

    private static TaxRateSummaryRow? FindRow(
        List<TaxRateSummaryRow> rows,
        string? taxCategory,
        decimal? taxRate)
    {
        // A null category becomes empty, so only the rate can match it.
        string category = (taxCategory ?? "").Trim();

        // The rate is tested before the names, so an entry with rate 10 and category 非課税 still
        // goes to the 10% row.
        if (taxRate == 10m ||
            category == "標準税率" ||
            category == "標準税率 10%" ||
            category == "10%")
        {
            return rows[0];
        }

        if (taxRate == 8m ||
            category == "軽減税率" ||
            category == "軽減税率 8%" ||
            category == "8%")
        {
            return rows[1];
        }

        if (category == "非課税")
        {
            return rows[2];
        }

        if (category == "対象外")
        {
            return rows[3];
        }

        return null;
    }

    private static void AddAmount(
        TaxRateSummaryRow row,
        string type,
        decimal grossAmount,
        decimal taxAmount)
    {
        // Entries whose type is neither 収入 nor 支出 leave the row unchanged.
        if (type == "収入")
        {
            row.IncomeGross += grossAmount;
            row.IncomeTax += taxAmount;
        }
        else if (type == "支出")
        {
            row.ExpenseGross += grossAmount;
            row.ExpenseTax += taxAmount;
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (cmbYear.SelectedItem == null)
        {
            return;
        }

        PrintService.PrintTaxRateAnnualSummary(
            (int)cmbYear.SelectedItem
        );
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/// <summary>
/// One grid line: a tax category label with separate gross and tax totals for income and expenses,
/// all starting at zero.
/// </summary>
public class TaxRateSummaryRow
{
    public string TaxCategory { get; set; } = "";

    public decimal IncomeGross { get; set; }
    public decimal IncomeTax { get; set; }

    public decimal ExpenseGross { get; set; }
    public decimal ExpenseTax { get; set; }
}
