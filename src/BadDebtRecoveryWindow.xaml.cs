/*
 * Lets the user record a recovery against a bad debt that still has an unrecovered balance.
 * LoadBadDebts builds the grid from the stored bad debts and recoveries. Selecting a row shows the
 * per-rate inputs only for the mixed-rate category. RegisterButton_Click checks the input, splits
 * the amount into tax-excluded and tax parts, asks for confirmation, then saves a recovery record
 * followed by its tax detail lines. After a save the form is reset and the grid reloaded, so
 * balances are recomputed from storage.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex;

public partial class BadDebtRecoveryWindow : Window
{
    public BadDebtRecoveryWindow()
    {
        InitializeComponent();
        // The date defaults to today, and registration later refuses any date before the bad-debt
        // date.
        RecoveryDatePicker.SelectedDate = DateTime.Today;
        LoadBadDebts();
    }

    /// <summary>
    /// The recovered amount is summed over all recoveries of each bad debt, and rows with nothing
    /// left to recover are dropped. For example, a 50,000 bad debt with recoveries of 20,000 and
    /// 30,000 has a remaining amount of 0 and is hidden.
    /// </summary>
    private void LoadBadDebts()
    {
        var badDebts = DataService.LoadBadDebtRecords();
        var recoveries = DataService.LoadBadDebtRecoveryRecords();

        var rows = new List<BadDebtRecoveryRow>();

        foreach (var badDebt in badDebts)
        {
            var recovered = recoveries
                .Where(x => x.BadDebtRecordId == badDebt.Id)
                .Sum(x => x.GrossAmount);

            rows.Add(new BadDebtRecoveryRow
            {
                BadDebtRecord = badDebt,
                RecoveredAmount = recovered
            });
        }

        BadDebtGrid.ItemsSource = rows
            .Where(x => x.RemainingAmount > 0)
            .OrderByDescending(x => x.BadDebtDate)
            .ThenByDescending(x => x.BadDebtRecord.Id)
            .ToList();
    }

    /// <summary>
    /// This row wraps the stored record so the grid and the registration handler share one object.
    /// RemainingAmount is computed from GrossAmount and RecoveredAmount, for example 50,000 −
    /// 20,000 = 30,000.
    /// </summary>
    private class BadDebtRecoveryRow
    {
        public BadDebtRecord BadDebtRecord { get; set; } = new();

        public DateTime BadDebtDate => BadDebtRecord.BadDebtDate;
        public decimal GrossAmount => BadDebtRecord.GrossAmount;
        public decimal RecoveredAmount { get; set; }
        public decimal RemainingAmount => GrossAmount - RecoveredAmount;

        public string TaxCategory => BadDebtRecord.TaxCategory;
        public string Note => BadDebtRecord.Note;
    }

    private void BadDebtGrid_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e
    )
    {
        // All amount boxes are cleared on every selection change so figures typed for one debt are
        // not carried over to another.
        RecoveryAmountTextBox.Clear();
        Mixed10AmountTextBox.Clear();
        Mixed8AmountTextBox.Clear();

        if (BadDebtGrid.SelectedItem is not BadDebtRecoveryRow row)
        {
            MixedTaxPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Only the exact mixed-rate category string shows the 10% and 8% inputs, and every other
        // category, or no selection, hides them.
        if (row.BadDebtRecord.TaxCategory == "混合税率")
        {
            MixedTaxPanel.Visibility = Visibility.Visible;
        }
        else
        {
            MixedTaxPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Thousands separators are removed before parsing, so "1,200" gives 1200, and null text is
    /// treated as empty, which fails to parse.
    /// </summary>
    private static bool TryParseAmount(string text, out decimal amount)
    {
        return decimal.TryParse(
            (text ?? "")
                .Replace(",", "")
                .Trim(),
            out amount
        );
    }

    private void RegisterButton_Click(
        object sender,
        RoutedEventArgs e
    )
    {
        // These rates are compared against the decimal TaxRate of the stored tax detail lines and
        // are used in the tax-inclusive split below.
        const int standardTaxRate = 10;
        const int reducedTaxRate = 8;

        if (BadDebtGrid.SelectedItem is not BadDebtRecoveryRow selectedRow)
        {
            MessageBox.Show(
                "回収する貸倒債権を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        if (!RecoveryDatePicker.SelectedDate.HasValue)
        {
            MessageBox.Show(
                "回収日を入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        if (!TryParseAmount(
                RecoveryAmountTextBox.Text,
                out var recoveryAmount
            ) || recoveryAmount <= 0)
        {
            MessageBox.Show(
                "回収額を正しく入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        // This is checked against the balance computed when the grid was last loaded.
        if (recoveryAmount > selectedRow.RemainingAmount)
        {
            MessageBox.Show(
                $"回収額が未回収残高を超えています。\n\n" +
                $"未回収残高：{selectedRow.RemainingAmount:N0}円",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return;
        }

        var recoveryDate = RecoveryDatePicker.SelectedDate.Value.Date;

        // Only the date parts are compared, so recovering on the bad-debt day itself is allowed.
        if (recoveryDate < selectedRow.BadDebtRecord.BadDebtDate.Date)
        {
            MessageBox.Show(
                "回収日は貸倒日以降の日付を指定してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        var badDebt = selectedRow.BadDebtRecord;

        decimal recoveryTaxExcludedAmount = 0;
        decimal recoveryTaxAmount = 0;

        var recoveryTaxDetails = new List<BadDebtRecoveryTaxDetail>();

        if (badDebt.TaxCategory == "混合税率")
        {
            // The parse result is ignored, so an empty or unparsable box counts as 0. Only
            // negatives are rejected next.
            TryParseAmount(
                Mixed10AmountTextBox.Text,
                out var recovery10Amount
            );

            TryParseAmount(
                Mixed8AmountTextBox.Text,
                out var recovery8Amount
            );

            if (recovery10Amount < 0 || recovery8Amount < 0)
            {
                MessageBox.Show(
                    "税率別の回収額には0以上の金額を入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            var inputTotal = recovery10Amount + recovery8Amount;

            // The two per-rate amounts must add up exactly to the total entered above. For
            // example, a total of 30,000 needs inputs such as 22,000 and 8,000.
            if (inputTotal != recoveryAmount)
            {
                MessageBox.Show(
                    "10％分と8％分の合計が、今回の回収額と一致していません。\n\n" +
                    $"今回の回収額：{recoveryAmount:N0}円\n" +
                    $"税率別合計：{inputTotal:N0}円",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            // The original per-rate gross amounts come from the bad debt's own detail lines,
            // matched by rate, so lines with any other rate count toward neither.
            var taxDetails = DataService.LoadBadDebtTaxDetails(badDebt.Id);

            var original10 = taxDetails
                .Where(x => x.TaxRate == standardTaxRate)
                .Sum(x => x.GrossAmount);

            var original8 = taxDetails
                .Where(x => x.TaxRate == reducedTaxRate)
                .Sum(x => x.GrossAmount);

            var existingRecoveries = DataService.LoadBadDebtRecoveryRecords()
                .Where(x => x.BadDebtRecordId == badDebt.Id)
                .ToList();

            decimal existingRecovery10 = 0;
            decimal existingRecovery8 = 0;

            // Past recoveries are split by rate only through their detail lines, so one with no
            // lines adds nothing to either rate's recovered total.
            foreach (var existingRecovery in existingRecoveries)
            {
                var existingTaxDetails =
                    DataService.LoadBadDebtRecoveryTaxDetails(
                        existingRecovery.Id
                    );

                existingRecovery10 += existingTaxDetails
                    .Where(x => x.TaxRate == standardTaxRate)
                    .Sum(x => x.GrossAmount);

                existingRecovery8 += existingTaxDetails
                    .Where(x => x.TaxRate == reducedTaxRate)
                    .Sum(x => x.GrossAmount);
            }

            // For example, an original 10% part of 33,000 with 11,000 already recovered leaves
            // 22,000, and a 10% input above that is refused.
            var remaining10 = original10 - existingRecovery10;
            var remaining8 = original8 - existingRecovery8;

            if (recovery10Amount > remaining10)
            {
                MessageBox.Show(
                    "10％分の回収額が、10％分の未回収残高を超えています。\n\n" +
                    $"10％分の未回収残高：{remaining10:N0}円",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            if (recovery8Amount > remaining8)
            {
                MessageBox.Show(
                    "8％分の回収額が、8％分の未回収残高を超えています。\n\n" +
                    $"8％分の未回収残高：{remaining8:N0}円",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            if (recovery10Amount > 0)
            {
                // Tax is extracted from a tax-inclusive amount and rounded down. For 11,000 this
                // gives 11,000 × 10 / 110 = 1,000, and for 10,000 it gives floor(909.09) = 909
                // with 9,091 tax-excluded.
                var tax =
                    Math.Floor(
                        recovery10Amount * standardTaxRate /
                        (100 + standardTaxRate)
                    );

                var taxExcludedAmount =
                    recovery10Amount - tax;

                // Zero-amount rates get no line, so LineNo is 1 or 2 depending on which parts were
                // entered.
                recoveryTaxDetails.Add(
                    new BadDebtRecoveryTaxDetail
                    {
                        LineNo =
                            recoveryTaxDetails.Count + 1,

                        TaxCategory =
                            "標準税率 10%",

                        TaxRate =
                            standardTaxRate,

                        GrossAmount =
                            recovery10Amount,

                        TaxExcludedAmount =
                            taxExcludedAmount,

                        TaxAmount =
                            tax
                    }
                );

                recoveryTaxExcludedAmount +=
                    taxExcludedAmount;

                recoveryTaxAmount +=
                    tax;
            }

            if (recovery8Amount > 0)
            {
                // For 8,000 this gives floor(8,000 × 8 / 108) = floor(592.59) = 592, leaving 7,408
                // tax-excluded.
                var tax =
                    Math.Floor(
                        recovery8Amount * reducedTaxRate /
                        (100 + reducedTaxRate)
                    );

                var taxExcludedAmount =
                    recovery8Amount - tax;

                recoveryTaxDetails.Add(
                    new BadDebtRecoveryTaxDetail
                    {
                        LineNo =
                            recoveryTaxDetails.Count + 1,

                        TaxCategory =
                            "軽減税率 8%",

                        TaxRate =
                            reducedTaxRate,

                        GrossAmount =
                            recovery8Amount,

                        TaxExcludedAmount =
                            taxExcludedAmount,

                        TaxAmount =
                            tax
                    }
                );

                recoveryTaxExcludedAmount +=
                    taxExcludedAmount;

                recoveryTaxAmount +=
                    tax;
            }
        }
        else
        {
            // A single positive rate gets the same rounded-down extraction over the whole amount.
            // For example, 5,400 at 8% gives 400 tax.
            if (badDebt.TaxRate.HasValue &&
                badDebt.TaxRate.Value > 0)
            {
                var taxRate =
                    badDebt.TaxRate.Value;

                recoveryTaxAmount =
                    Math.Floor(
                        recoveryAmount *
                        taxRate /
                        (100 + taxRate)
                    );

                recoveryTaxExcludedAmount =
                    recoveryAmount - recoveryTaxAmount;

                recoveryTaxDetails.Add(
                    new BadDebtRecoveryTaxDetail
                    {
                        LineNo = 1,

                        TaxCategory =
                            badDebt.TaxCategory ?? "",

                        TaxRate =
                            badDebt.TaxRate,

                        GrossAmount =
                            recoveryAmount,

                        TaxExcludedAmount =
                            recoveryTaxExcludedAmount,

                        TaxAmount =
                            recoveryTaxAmount
                    }
                );
            }
            else
            {
                // Without a positive rate the whole amount is stored as tax-excluded with zero
                // tax, but one detail line is still written.
                recoveryTaxExcludedAmount =
                    recoveryAmount;

                recoveryTaxAmount = 0;

                recoveryTaxDetails.Add(
                    new BadDebtRecoveryTaxDetail
                    {
                        LineNo = 1,

                        TaxCategory =
                            badDebt.TaxCategory ?? "",

                        TaxRate =
                            badDebt.TaxRate,

                        GrossAmount =
                            recoveryAmount,

                        TaxExcludedAmount =
                            recoveryAmount,

                        TaxAmount =
                            0
                    }
                );
            }
        }

        // The balance after recovery is shown from the loaded row before anything is saved, and
        // any answer other than Yes leaves everything unchanged.
        if (MessageBox.Show(
                $"次の貸倒債権の回収を登録します。\n\n" +
                $"貸倒額：{selectedRow.GrossAmount:N0}円\n" +
                $"回収済額：{selectedRow.RecoveredAmount:N0}円\n" +
                $"今回回収額：{recoveryAmount:N0}円\n" +
                $"回収後残高：{selectedRow.RemainingAmount - recoveryAmount:N0}円\n" +
                $"回収日：{recoveryDate:yyyy/MM/dd}\n\n" +
                $"登録してよろしいですか？",
                "貸倒回収の確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            ) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The record carries the bad debt's category and rate, and for a mixed-rate debt the
            // per-rate split exists only in the detail lines.
            var recoveryRecord = new BadDebtRecoveryRecord
            {
                BadDebtRecordId = badDebt.Id,

                RecoveryDate = recoveryDate,

                GrossAmount = recoveryAmount,

                TaxExcludedAmount =
                    recoveryTaxExcludedAmount,

                TaxAmount =
                    recoveryTaxAmount,

                TaxCategory =
                    badDebt.TaxCategory ?? "",

                TaxRate =
                    badDebt.TaxRate,

                Note =
                    NoteTextBox.Text?.Trim() ?? ""
            };

            DataService.SaveBadDebtRecoveryRecord(
                recoveryRecord
            );

            // The detail lines are keyed by recoveryRecord.Id as read after the save above, so the
            // record has to be saved before its details.
            foreach (var recoveryTaxDetail in recoveryTaxDetails)
            {
                recoveryTaxDetail
                    .BadDebtRecoveryRecordId =
                        recoveryRecord.Id;
            }

            DataService.SaveBadDebtRecoveryTaxDetails(
                recoveryRecord.Id,
                recoveryTaxDetails
            );

            MessageBox.Show(
                "貸倒債権の回収を登録しました。",
                "完了",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );

            RecoveryAmountTextBox.Clear();
            Mixed10AmountTextBox.Clear();
            Mixed8AmountTextBox.Clear();

            NoteTextBox.Clear();

            RecoveryDatePicker.SelectedDate =
                DateTime.Today;

            MixedTaxPanel.Visibility =
                Visibility.Collapsed;

            // Reloading recomputes every balance and removes a debt that this recovery has fully
            // cleared.
            LoadBadDebts();
        }
        catch (Exception ex)
        {
            // Any exception from either save is reported with its message, and the form keeps its
            // input.
            MessageBox.Show(
                "貸倒回収の登録中にエラーが発生しました。\n\n" +
                ex.Message,
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    private void CloseButton_Click(
        object sender,
        RoutedEventArgs e
    )
    {
        Close();
    }
}
