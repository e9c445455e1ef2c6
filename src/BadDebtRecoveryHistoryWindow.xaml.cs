/*
 * Shows every stored bad-debt recovery next to the bad debt it was recorded against, newest first,
 * in a read-only grid. LoadHistory runs once from the constructor, loads both record sets through
 * DataService and joins each recovery to its parent by BadDebtRecordId.
 */
using System.Linq;
using System.Windows;

namespace VelviVex;

public partial class BadDebtRecoveryHistoryWindow : Window
{
    public BadDebtRecoveryHistoryWindow()
    {
        InitializeComponent();
        LoadHistory();
    }

    private void LoadHistory()
    {
        var recoveries = DataService.LoadBadDebtRecoveryRecords();
        var badDebts = DataService.LoadBadDebtRecords();

        var rows = new List<RecoveryHistoryRow>();

        foreach (var recovery in recoveries)
        {
            // This is a linear search per recovery, so the cost grows with recoveries times bad
            // debts.
            var badDebt = badDebts.FirstOrDefault(x => x.Id == recovery.BadDebtRecordId);
            // A recovery whose parent bad debt is no longer in the loaded set is left out of the
            // grid rather than shown with blank bad-debt columns.
            if (badDebt == null) continue;

            rows.Add(new RecoveryHistoryRow
            {
                RecoveryDate = recovery.RecoveryDate,

                GrossAmount = recovery.GrossAmount,
                TaxCategory = recovery.TaxCategory ?? "",
                TaxExcludedAmount = recovery.TaxExcludedAmount,
                TaxAmount = recovery.TaxAmount,

                BadDebtDate = badDebt.BadDebtDate,
                BadDebtGrossAmount = badDebt.GrossAmount,
                Note = recovery.Note ?? ""
            });
        }

        // Rows on the same recovery date are ordered by the later bad-debt date first.
        RecoveryHistoryGrid.ItemsSource = rows
            .OrderByDescending(x => x.RecoveryDate)
            .ThenByDescending(x => x.BadDebtDate)
            .ToList();
    }

    /// <summary>
    /// This is a flat row for grid binding that copies the recovery's own amounts and tax split
    /// together with the parent bad debt's date and gross amount.
    /// </summary>
    private class RecoveryHistoryRow
    {
        public DateTime RecoveryDate { get; set; }

        public decimal GrossAmount { get; set; }
        public string TaxCategory { get; set; } = "";
        public decimal TaxExcludedAmount { get; set; }
        public decimal TaxAmount { get; set; }

        public DateTime BadDebtDate { get; set; }
        public decimal BadDebtGrossAmount { get; set; }
        public string Note { get; set; } = "";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
