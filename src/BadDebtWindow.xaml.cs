/*
 * Lists income book entries marked unsettleable that have no bad-debt record yet, and registers a
 * chosen one as a bad debt. The constructor sets the date picker to today and fills the grid
 * through LoadCandidates. The register handler checks the selection and the date, asks for
 * confirmation, and saves a BadDebtRecord copied from the entry. It then saves one
 * BadDebtTaxDetail for each stored tax line of that entry, resets the inputs and calls
 * LoadCandidates again so the grid matches the saved data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class BadDebtWindow : Window
    {
        public BadDebtWindow()
        {
            InitializeComponent();

            BadDebtDatePicker.SelectedDate = DateTime.Today;

            LoadCandidates();
        }

        private void LoadCandidates()
        {
            // Both lists are loaded fresh on each call, so the grid reflects stored data rather
            // than anything held from an earlier load.
            var entries = DataService.LoadEntries();
            var records = DataService.LoadBadDebtRecords();

            // Records without a BookEntryId are skipped, because only records linked to an entry
            // can exclude a candidate; the hash set makes each membership test cheap.
            var processedBookEntryIds = records
                .Where(x => x.BookEntryId.HasValue)
                .Select(x => x.BookEntryId!.Value)
                .ToHashSet();

            // A candidate needs Type "収入", SettlementStatus "決済不能" and no existing record. The
            // newest date comes first, and Id breaks ties between entries on the same date.
            var candidates = entries
                .Where(x =>
                    x.Type == "収入" &&
                    x.SettlementStatus == "決済不能" &&
                    !processedBookEntryIds.Contains(x.Id))
                .OrderByDescending(x => x.Date)
                .ThenByDescending(x => x.Id)
                .ToList();

            BadDebtCandidateGrid.ItemsSource = candidates;
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // The grid rows are BookEntry objects from LoadCandidates, so the cast yields null
            // only when nothing is selected.
            var entry = BadDebtCandidateGrid.SelectedItem as BookEntry;

            if (entry == null)
            {
                MessageBox.Show(
                    "貸倒処理する取引を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (!BadDebtDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "貸倒日を入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Time of day is dropped on both sides, so the comparison is by calendar day: a
            // bad-debt date equal to the entry's date passes, and one a day earlier is rejected.
            var badDebtDate = BadDebtDatePicker.SelectedDate.Value.Date;

            if (badDebtDate < entry.Date.Date)
            {
                MessageBox.Show(
                    "貸倒日は元の取引日以降の日付を指定してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var confirm = MessageBox.Show(
                $"次の取引を貸倒処理として登録します。\n\n" +
                $"取引日：{entry.Date:yyyy/MM/dd}\n" +
                $"項目：{entry.Item}\n" +
                $"金額：{entry.Amount:N0}円\n" +
                $"貸倒日：{badDebtDate:yyyy/MM/dd}\n\n" +
                $"登録してよろしいですか？",
                "貸倒処理の確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Choosing No and closing the dialog both count as cancel, and nothing is saved.
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Tax lines are read before anything is written, so a failure here leaves no
                // record behind.
                var taxDetails = DataService.LoadBookEntryTaxDetails(entry.Id);

                // Amounts and tax fields are copied from the entry. The invoice and payment links
                // stay null because this path starts from a book entry, and a null category or
                // note becomes an empty string.
                var record = new BadDebtRecord
                {
                    BookEntryId = entry.Id,
                    InvoiceDocumentId = null,
                    PaymentId = null,
                    BadDebtDate = badDebtDate,
                    GrossAmount = entry.Amount,
                    TaxExcludedAmount = entry.TaxExcludedAmount,
                    TaxAmount = entry.TaxAmount,
                    TaxCategory = entry.TaxCategory ?? "",
                    TaxRate = entry.TaxRate,
                    Note = NoteTextBox.Text?.Trim() ?? ""
                };

                DataService.SaveBadDebtRecord(record);

                // An entry without tax lines gets only the header record.
                if (taxDetails.Count > 0)
                {
                    var badDebtTaxDetails = new List<BadDebtTaxDetail>();
                    // Line numbers start at 1 and follow the order in which
                    // LoadBookEntryTaxDetails returns the lines.
                    int lineNo = 1;

                    foreach (var detail in taxDetails)
                    {
                        badDebtTaxDetails.Add(new BadDebtTaxDetail
                        {
                            BadDebtRecordId = record.Id,
                            LineNo = lineNo,
                            TaxCategory = detail.TaxCategory ?? "",
                            TaxRate = detail.TaxRate,
                            GrossAmount = detail.GrossAmount,
                            TaxExcludedAmount = detail.TaxExcludedAmount,
                            TaxAmount = detail.TaxAmount
                        });

                        lineNo++;
                    }

                    // record.Id is read only after SaveBadDebtRecord has run, so every detail line
                    // carries the Id the record holds once saved.
                    DataService.SaveBadDebtTaxDetails(record.Id, badDebtTaxDetails);
                }

                MessageBox.Show(
                    "貸倒処理を登録しました。",
                    "完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Inputs are reset only on success; after an error the selection, date and note
                // stay in place for another attempt.
                NoteTextBox.Clear();
                BadDebtDatePicker.SelectedDate = DateTime.Today;

                LoadCandidates();
            }
            catch (Exception ex)
            {
                // Any exception from loading or saving is shown with its message, and the window
                // stays open.
                MessageBox.Show(
                    "貸倒処理の登録中にエラーが発生しました。\n\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
