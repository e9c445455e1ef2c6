/*
 * Shows the bookkeeping entries for one year in a grid, filtered by month, entry type and item,
 * and lets the user export, print, edit or delete them. Every filter change goes through
 * GetFilteredEntries, which reloads all entries from DataService and filters them in memory, so
 * the grid, the Excel sheet and the print job all use the same list. The initializing flag keeps
 * the selection-change handlers idle while the constructor fills the combo boxes, and LoadHistory
 * runs once at the end. Entries that DataService reports as linked to a payment or an invoice
 * cannot be edited or deleted here.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex;

public partial class HistoryWindow : Window
{
    /// <summary>
    /// Year passed in by the caller; used only to preselect the year combo box.
    /// </summary>
    private readonly int selectedYear;
    /// <summary>
    /// True until the constructor finishes filling the combo boxes. Setting SelectedItem or
    /// SelectedIndex there raises SelectionChanged, and this flag makes those handlers return early
    /// so the grid is not loaded while only partly set up.
    /// </summary>
    private bool initializing = true;

    public HistoryWindow(int year)
    {
        InitializeComponent();
        selectedYear = year;
        int currentYear = DateTime.Now.Year;

        // The year list runs from 2022 through five years past the current year; with a current
        // year of 2025 that is 2022 to 2030.
        for (int y = 2022; y <= currentYear + 5; y++)
        {
            cmbYear.Items.Add(y);
        }

        cmbYear.SelectedItem = selectedYear;

        // Index 0 is the "all" entry, so index n afterwards is month n; GetFilteredEntries relies
        // on this and uses SelectedIndex directly as the month number.
        cmbMonth.Items.Add("すべて");

        for (int month = 1; month <= 12; month++)
        {
            cmbMonth.Items.Add($"{month}月");
        }

        cmbMonth.SelectedIndex = 0;

        // These strings are compared literally in LoadItems and GetFilteredEntries, and are
        // matched against entry Type values, so they must equal the stored type texts.
        cmbType.Items.Add("すべて");
        cmbType.Items.Add("支出");
        cmbType.Items.Add("収入");
        cmbType.SelectedIndex = 0;

        // The item list depends on the type selection, so it is built only after cmbType has its
        // default.
        LoadItems();

        // The flag is cleared before LoadHistory, which itself returns early while the flag is
        // set.
        initializing = false;

        LoadHistory();
    }

    /// <summary>
    /// Rebuilds the item combo box for the current type and keeps the user's item choice when it
    /// still exists in the new list; otherwise the selection falls back to "all". For example,
    /// switching from income to expense while an income-only item is selected resets the item
    /// filter to "all".
    /// </summary>
    private void LoadItems()
    {
        // Read before Clear, which drops the selection.
        string currentItem = cmbItem.SelectedItem?.ToString() ?? "すべて";

        cmbItem.Items.Clear();
        cmbItem.Items.Add("すべて");

        List<string> items;
        string selectedType = cmbType.SelectedItem?.ToString() ?? "すべて";

        if (selectedType == "支出" || selectedType == "収入")
        {
            items = DataService.LoadItems(selectedType);
        }
        else
        {
            // With no specific type, items of both kinds are merged, de-duplicated and sorted, so
            // a name used for both expense and income appears once.
            items = DataService.LoadItems("支出")
                .Concat(DataService.LoadItems("収入"))
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }   

        foreach (var item in items)
        {
            cmbItem.Items.Add(item);
        }

        if (cmbItem.Items.Contains(currentItem))
        {
            cmbItem.SelectedItem = currentItem;
        }
        else
        {
            cmbItem.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Builds the list used by the grid, the export and printing; it returns an empty list when no
    /// year is selected. Filters apply in order: year, month, type, item. Each filter is skipped
    /// while its combo shows "all". The result is ordered newest date first, with the higher Id
    /// first among entries on the same date.
    /// </summary>
    private List<BookEntry> GetFilteredEntries()
    {
        if (cmbYear.SelectedItem == null)
        {
            return new List<BookEntry>();
        }

        int year = Convert.ToInt32(cmbYear.SelectedItem);
        var entries = DataService.LoadEntries()
            .Where(x => x.Date.Year == year);

        if (cmbMonth.SelectedIndex > 0)
        {
            // For example, choosing the fourth month entry gives SelectedIndex 4, so only April
            // entries remain.
            int month = cmbMonth.SelectedIndex;
            entries = entries.Where(x => x.Date.Month == month);
        }

        string selectedType = cmbType.SelectedItem?.ToString() ?? "すべて";

        if (selectedType != "すべて")
        {
            entries = entries.Where(x => x.Type == selectedType);
        }

        string selectedItem = cmbItem.SelectedItem?.ToString() ?? "すべて";

        if (selectedItem != "すべて")
        {
            entries = entries.Where(x => x.Item == selectedItem);
        }

        return entries.OrderByDescending(x => x.Date)
            .ThenByDescending(x => x.Id)
            .ToList();
    }

    /// <summary>
    /// Guarded by initializing so that no grid load happens before the constructor finishes.
    /// </summary>
    private void LoadHistory()
    {
        if (initializing)
        {
            return;
        }

        dgHistory.ItemsSource = GetFilteredEntries();
    }

    private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (initializing)
        {
            return;
        }

        LoadHistory();
    }

    /// <summary>
    /// A type change alters which items exist, so the item list is rebuilt before the grid is
    /// filtered again.
    /// </summary>
    private void cmbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (initializing)
        {
            return;
        }

        LoadItems();
        LoadHistory();
    }

    /// <summary>
    /// Exports the current filtered list to an .xlsx file. The license check runs first and sits
    /// outside the try block. The empty-list check and the file dialog both come before any
    /// workbook is built, so cancelling writes nothing. Any exception while building or saving is
    /// shown with its message.
    /// </summary>
    private void btnExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.CanUseFullFeatures())
        {
            MessageBox.Show(
                "試用期間が終了しているため、" +
                "Excel出力は利用できません。\n\n" +
                "ライセンス情報から正規ライセンスを登録してください。",
                "機能制限",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            var entries = GetFilteredEntries();

            if (entries.Count == 0)
            {
                MessageBox.Show(
                    "出力するデータがありません。",
                    "Excel出力",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The filter texts are written into the sheet header so the file records which filters
            // produced it.
            int targetYear = Convert.ToInt32(cmbYear.SelectedItem);
            string targetMonth = cmbMonth.SelectedItem?.ToString() ?? "すべて";
            string targetType = cmbType.SelectedItem?.ToString() ?? "すべて";
            string targetItem = cmbItem.SelectedItem?.ToString() ?? "すべて";

            var dialog = new SaveFileDialog
            {
                Title = "Excelファイルの保存先を選択してください",
                FileName = $"VelviVex_{targetYear}年_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Filter = "Excelファイル (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Layout: the title is merged across A1:L1, the filter conditions go in rows 3 and 4,
            // the column headings in row 6, and the entries from row 7, followed by one blank row
            // and then the totals.
            using (var workbook = new XLWorkbook())
            {
                var ws = workbook.Worksheets.Add("入力履歴");

                ws.Cell("A1").Value = "アイト 帳簿管理　入力履歴";
                ws.Range("A1:L1").Merge();
                ws.Cell("A1").Style.Font.Bold = true;
                ws.Cell("A1").Style.Font.FontSize = 18;
                ws.Cell("A1").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                ws.Cell("A3").Value = "表示年度";
                ws.Cell("B3").Value = $"{targetYear}年";

                ws.Cell("A4").Value = "月";
                ws.Cell("B4").Value = targetMonth;

                ws.Cell("C3").Value = "収支区分";
                ws.Cell("D3").Value = targetType;

                ws.Cell("C4").Value = "項目";
                ws.Cell("D4").Value = targetItem;

                ws.Cell("A6").Value = "日付";
                ws.Cell("B6").Value = "収支区分";
                ws.Cell("C6").Value = "項目";
                ws.Cell("D6").Value = "金額（税込）";
                ws.Cell("E6").Value = "税区分";
                ws.Cell("F6").Value = "税抜金額";
                ws.Cell("G6").Value = "消費税額";
                ws.Cell("H6").Value = "支払・入金方法";
                ws.Cell("I6").Value = "決済予定日";
                ws.Cell("J6").Value = "決済日";
                ws.Cell("K6").Value = "決済状態";
                ws.Cell("L6").Value = "備考";

                var headerRange = ws.Range("A6:L6");
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                int row = 7;

                foreach (var entry in entries)
                {
                    ws.Cell(row, 1).Value = entry.Date;
                    ws.Cell(row, 2).Value = entry.Type;
                    ws.Cell(row, 3).Value = entry.Item;
                    ws.Cell(row, 4).Value = entry.Amount;
                    // Null strings are written as empty text, so every text cell in the row gets a
                    // value.
                    ws.Cell(row, 5).Value = entry.TaxCategory ?? "";
                    ws.Cell(row, 6).Value = entry.TaxExcludedAmount;
                    ws.Cell(row, 7).Value = entry.TaxAmount;
                    ws.Cell(row, 8).Value = entry.PaymentMethod ?? "";

                    // A missing settlement date leaves the cell blank instead of writing a default
                    // date.
                    if (entry.SettlementDueDate.HasValue)
                    {
                        ws.Cell(row, 9).Value = entry.SettlementDueDate.Value;
                    }

                    if (entry.SettlementDate.HasValue)
                    {
                        ws.Cell(row, 10).Value = entry.SettlementDate.Value;
                    }

                    ws.Cell(row, 11).Value = entry.SettlementStatus ?? "";
                    ws.Cell(row, 12).Value = entry.Note ?? "";

                    row++;
                }

                // Example: three entries fill rows 7 to 9 and leave row at 10, so lastDataRow is 9
                // and the totals go in row 11 with SUM(D7:D9). The earlier empty-list return
                // guarantees at least one data row, so these ranges never start below their end.
                int lastDataRow = row - 1;

                ws.Range(7, 1, lastDataRow, 1)
                  .Style.DateFormat.Format = "yyyy/MM/dd";

                ws.Range(7, 4, lastDataRow, 4)
                  .Style.NumberFormat.Format = "#,##0";

                ws.Range(7, 6, lastDataRow, 7)
                  .Style.NumberFormat.Format = "#,##0";

                ws.Range(7, 9, lastDataRow, 9)
                  .Style.DateFormat.Format = "yyyy/MM/dd";

                ws.Range(7, 10, lastDataRow, 10)
                  .Style.DateFormat.Format = "yyyy/MM/dd";

                int totalRow = row + 1;

                ws.Cell(totalRow, 3).Value = "合計";
                // Totals are Excel formulas rather than computed values, so they follow later
                // edits to the data cells; only the tax-included, tax-excluded and tax columns are
                // summed.
                ws.Cell(totalRow, 4).FormulaA1 = $"SUM(D7:D{lastDataRow})";
                ws.Cell(totalRow, 6).FormulaA1 = $"SUM(F7:F{lastDataRow})";
                ws.Cell(totalRow, 7).FormulaA1 = $"SUM(G7:G{lastDataRow})";

                ws.Cell(totalRow, 3).Style.Font.Bold = true;
                ws.Cell(totalRow, 4).Style.Font.Bold = true;
                ws.Cell(totalRow, 6).Style.Font.Bold = true;
                ws.Cell(totalRow, 7).Style.Font.Bold = true;

                ws.Cell(totalRow, 4).Style.NumberFormat.Format = "#,##0";
                ws.Cell(totalRow, 6).Style.NumberFormat.Format = "#,##0";
                ws.Cell(totalRow, 7).Style.NumberFormat.Format = "#,##0";

                // Borders cover the heading row and the data rows; the totals row below the blank
                // row gets none.
                var tableRange = ws.Range(6, 1, lastDataRow, 12);

                tableRange.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.RightBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                // Autofit runs after all values and formats are set; the note column then gets a
                // minimum width of 25, so short or empty notes still leave room.
                ws.Columns().AdjustToContents();

                if (ws.Column(12).Width < 25)
                {
                    ws.Column(12).Width = 25;
                }

                workbook.SaveAs(dialog.FileName);
            }

            MessageBox.Show(
                "Excelファイルを作成しました。",
                "Excel出力",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Excel出力中にエラーが発生しました。\n\n" + ex.Message,
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Passes the same filtered list as the grid, plus the displayed filter texts, to PrintService;
    /// an unset year is sent as the "all" text. Unlike the Excel export, no license check is made
    /// here.
    /// </summary>
    private void btnPrint_Click(object sender, RoutedEventArgs e)
    {
        var entries = GetFilteredEntries();

        string selectedYear = cmbYear.SelectedItem?.ToString() ?? "すべて";
        string selectedMonth = cmbMonth.SelectedItem?.ToString() ?? "すべて";
        string selectedType = cmbType.SelectedItem?.ToString() ?? "すべて";
        string selectedItem = cmbItem.SelectedItem?.ToString() ?? "すべて";

        PrintService.PrintHistory(
            entries,
            selectedYear,
            selectedMonth,
            selectedType,
            selectedItem
        );
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Deletion is refused for entries DataService reports as created from a payment or an invoice,
    /// and the user is directed to those lists instead. Only unlinked entries reach the
    /// confirmation prompt, and the grid is reloaded after deletion.
    /// </summary>
    private void btnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (dgHistory.SelectedItem is not BookEntry selected)
        {
            MessageBox.Show("削除するデータを選択してください。", "確認", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (DataService.IsPaymentLinkedBookEntry(selected.Id))
        {
            MessageBox.Show(
                "このデータは入金から自動登録されています。\n" +
                "入金一覧から削除してください。",
                "入金連携データ",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (DataService.IsInvoiceLinkedBookEntry(selected.Id))
        {
            MessageBox.Show(
                "このデータは請求書から自動登録されています。\n" +
                "請求書一覧から削除してください。",
                "請求書連携データ",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var result = MessageBox.Show(
            "選択したデータを削除しますか？",
            "削除確認",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        DataService.DeleteEntry(selected.Id);
        LoadHistory();
    }

    /// <summary>
    /// Runs the same link checks as deletion; otherwise the entry opens in NewEntryWindow as a
    /// modal child, and the grid is reloaded after it closes whatever the dialog result.
    /// </summary>
    private void btnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (dgHistory.SelectedItem is not BookEntry selected)
        {
            MessageBox.Show(
                "編集するデータを選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (DataService.IsPaymentLinkedBookEntry(selected.Id))
        {
            MessageBox.Show(
                "このデータは入金から自動登録されています。\n" +
                "入金一覧から編集してください。",
                "入金連携データ",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (DataService.IsInvoiceLinkedBookEntry(selected.Id))
        {
            MessageBox.Show(
                "このデータは請求書から自動登録されています。\n" +
                "請求書一覧から編集してください。",
                "請求書連携データ",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var editWindow = new NewEntryWindow(selected)
        {
            Owner = this
        };

        editWindow.ShowDialog();

        LoadHistory();
    }

}
