/*
 * Builds the printable reports for the book entries as WPF FlowDocuments and prints them. The
 * reports are an entry history, an annual summary with monthly balances, a monthly carry-forward
 * table, a budget-versus-actual comparison, a per-tax-rate summary and a per-item monthly summary.
 * The history, annual and item reports open preview windows. The carry-forward, budget and
 * tax-rate reports are built here and passed straight to PrintDocument, which checks the license,
 * shows the print dialog and sends the result. Every builder uses the same page geometry, where
 * the landscape flag swaps width and height, and builds its table cells with CreateCell. Actual
 * printing always goes through CreatePreviewDocument, which paginates the FlowDocument and copies
 * each page into a FixedDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelviVex
{
    /// <summary>
    /// The class has no fields, so its members share no state and can be called in any order; data
    /// comes only from the arguments or from DataService loads made inside each method.
    /// </summary>
    internal static class PrintService
    {
        /// <summary>
        /// Opens the history preview for a list the caller has already filtered; the four text
        /// arguments are display labels for the chosen filters and are passed along unchanged.
        /// </summary>
        public static void PrintHistory(
            List<BookEntry> entries,
            string yearText,
            string monthText,
            string typeText,
            string itemText)
        {
            // A null or empty list stops here with an information box, so the preview window is
            // never built for nothing to print.
            if (entries == null || entries.Count == 0)
            {
                MessageBox.Show(
                    "印刷するデータがありません。",
                    "印刷",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The preview window receives the same list and labels; CreateHistoryDocument is the
            // builder that turns this argument set into a document.
            var previewWindow = new PrintPreviewWindow(
                entries,
                yearText,
                monthText,
                typeText,
                itemText);

            // Owner is assigned only when a main window exists, so the modal preview is tied to
            // it; with no main window the dialog still opens, just unowned.
            if (Application.Current.MainWindow != null)
            {
                previewWindow.Owner = Application.Current.MainWindow;
            }

            // ShowDialog blocks until the preview closes, so PrintHistory returns only after the
            // user is done with it.
            previewWindow.ShowDialog();
        }

        /// <summary>
        /// Reloads every entry from DataService and hands the whole, unfiltered list plus the year
        /// to the annual preview window; the year filtering happens in CreateAnnualSummaryDocument.
        /// </summary>
        public static void PrintAnnualSummary(int selectedYear)
        {
            var entries = DataService.LoadEntries();

            var document = CreateAnnualSummaryDocument(entries, selectedYear, true);

            // The preview window gets the raw entry list and the year, the same inputs
            // CreateAnnualSummaryDocument takes apart from the orientation flag.
            var previewWindow = new AnnualSummaryPrintPreviewWindow(entries, selectedYear);

            if (Application.Current.MainWindow != null)
            {
                previewWindow.Owner = Application.Current.MainWindow;
            }

            previewWindow.ShowDialog();
        }

        /// <summary>
        /// Like PrintAnnualSummary, the full entry list is loaded here and passed with the three
        /// selections; CreateItemSummaryDocument is the builder that applies year, type and item to
        /// such a list.
        /// </summary>
        public static void PrintItemSummary(
            int selectedYear,
            string selectedType,
            string selectedItem)
        {
            var entries = DataService.LoadEntries();

            var previewWindow = new ItemSummaryPrintPreviewWindow(
                entries,
                selectedYear,
                selectedType,
                selectedItem);

            if (Application.Current.MainWindow != null)
            {
                previewWindow.Owner = Application.Current.MainWindow;
            }

            previewWindow.ShowDialog();
        }
        /// <summary>
        /// Prints the given entries as they are, in list order and without filtering them again;
        /// the four label strings appear only in the condition line. The landscape flag decides the
        /// page size and, through it, every column width.
        /// </summary>
        public static FlowDocument CreateHistoryDocument(
            List<BookEntry> entries,
            string yearText,
            string monthText,
            string typeText,
            string itemText,
            bool landscape)
        {
            // The two sizes are just swapped: landscape true gives 1122 wide by 793 tall, false
            // gives 793 by 1122, and each builder in this class uses the same pair.
            double pageWidth = landscape ? 1122 : 793;
            double pageHeight = landscape ? 793 : 1122;

            // An infinite ColumnWidth keeps the FlowDocument to a single column across the page
            // instead of splitting it into newspaper columns; font size 9 is smaller than the
            // other reports, which use 12.
            var document = new FlowDocument
            {
                PageWidth = pageWidth,
                PageHeight = pageHeight,
                PagePadding = new Thickness(40),
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI"),
                FontSize = 9
            };

            var title = new Paragraph(new Run("fendalor 帳簿管理　入力履歴"))
            {
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            document.Blocks.Add(title);

            var condition = new Paragraph();

            // Labels are joined with full-width spaces; a null label concatenates as an empty
            // string, so the line still prints.
            condition.Inlines.Add(new Run("年度：" + yearText + "　"));
            condition.Inlines.Add(new Run("月：" + monthText + "　"));
            condition.Inlines.Add(new Run("収支区分：" + typeText + "　"));
            condition.Inlines.Add(new Run("項目：" + itemText));

            condition.Margin = new Thickness(0, 0, 0, 12);

            document.Blocks.Add(condition);

            // The 40-unit padding takes 80 of the width across both sides and the extra 20 is left
            // over; in landscape this gives 1022, so a 0.09 column is about 92 units wide.
            double tableWidth = pageWidth - 100;

            var table = new Table
            {
                CellSpacing = 0
            };

            // 12列
            double[] widths =
            {
                0.09, // 日付
                0.07, // 収支区分
                0.09, // 項目
                0.10, // 金額（税込）
                0.10, // 税区分
                0.09, // 税抜金額
                0.09, // 消費税額
                0.10, // 支払・入金方法
                0.09, // 決済予定日
                0.09, // 決済日
                0.07, // 決済状態
                0.08  // 備考
            };

            // Each fraction becomes a fixed column width, so the header cells and every data row
            // must add their cells in exactly the same order as the twelve fractions. These twelve
            // sum to 1.06, about 1083 units in landscape.
            foreach (var width in widths)
            {
                table.Columns.Add(new TableColumn
                {
                    Width = new GridLength(tableWidth * width)
                });
            }

            // A single row group holds both the header and all data rows; the header is simply the
            // first row.
            var group = new TableRowGroup();
            table.RowGroups.Add(group);

            var headerRow = new TableRow();

            // Header order here is the contract for the twelve data cells added per entry below;
            // inserting or moving a column means changing the widths, this header and the row loop
            // together.
            headerRow.Cells.Add(CreateCell("日付", true));
            headerRow.Cells.Add(CreateCell("収支区分", true));
            headerRow.Cells.Add(CreateCell("項目", true));
            headerRow.Cells.Add(CreateCell("金額（税込）", true));

            headerRow.Cells.Add(CreateCell("税区分", true));
            headerRow.Cells.Add(CreateCell("税抜金額", true));
            headerRow.Cells.Add(CreateCell("消費税額", true));

            headerRow.Cells.Add(CreateCell("支払・入金方法", true));
            headerRow.Cells.Add(CreateCell("決済予定日", true));
            headerRow.Cells.Add(CreateCell("決済日", true));
            headerRow.Cells.Add(CreateCell("決済状態", true));

            headerRow.Cells.Add(CreateCell("備考", true));

            group.Rows.Add(headerRow);

            // Running totals are accumulated in the same pass that builds the rows, so the printed
            // totals always cover exactly the rows shown.
            decimal totalIncome = 0;
            decimal totalExpense = 0;

            foreach (var entry in entries)
            {
                var row = new TableRow();

                // In the yyyy/MM/dd custom format the slash is the culture's date separator, so
                // the printed separator follows the current culture.
                row.Cells.Add(
                    CreateCell(entry.Date.ToString("yyyy/MM/dd")));

                row.Cells.Add(
                    CreateCell(entry.Type));

                row.Cells.Add(
                    CreateCell(entry.Item));

                // N0 prints the amount with group separators and no decimal places, for example
                // 12345 becomes "12,345 円" under a culture that groups with commas.
                row.Cells.Add(
                    CreateCell($"{entry.Amount:N0} 円"));

                // Optional text fields fall back to an empty string so each entry still produces
                // all twelve cells and the table stays aligned.
                row.Cells.Add(
                    CreateCell(entry.TaxCategory ?? ""));

                row.Cells.Add(
                    CreateCell($"{entry.TaxExcludedAmount:N0} 円"));

                row.Cells.Add(
                    CreateCell($"{entry.TaxAmount:N0} 円"));

                row.Cells.Add(
                    CreateCell(entry.PaymentMethod ?? ""));

                // Unset due and settlement dates leave the cell blank rather than printing a
                // default date.
                row.Cells.Add(
                    CreateCell(
                        entry.SettlementDueDate.HasValue
                            ? entry.SettlementDueDate.Value.ToString("yyyy/MM/dd")
                            : ""));

                row.Cells.Add(
                    CreateCell(
                        entry.SettlementDate.HasValue
                            ? entry.SettlementDate.Value.ToString("yyyy/MM/dd")
                            : ""));

                row.Cells.Add(
                    CreateCell(entry.SettlementStatus ?? ""));

                row.Cells.Add(
                    CreateCell(entry.Note ?? ""));

                group.Rows.Add(row);

                // Only the exact type strings for income (収入) and expense (支出) feed the totals; an
                // entry with any other type still gets a row but changes neither total.
                if (entry.Type == "収入")
                {
                    totalIncome += entry.Amount;
                }
                else if (entry.Type == "支出")
                {
                    totalExpense += entry.Amount;
                }
            }

            document.Blocks.Add(table);

            // The summary sits right-aligned below the table and prints three figures on one line.
            var summary = new Paragraph
            {
                Margin = new Thickness(0, 15, 0, 0),
                TextAlignment = TextAlignment.Right,
                FontWeight = FontWeights.Bold
            };

            summary.Inlines.Add(
                new Run($"収入合計：{totalIncome:N0} 円　　"));

            summary.Inlines.Add(
                new Run($"支出合計：{totalExpense:N0} 円　　"));

            // The balance is computed at print time as income minus expense, for example 50,000
            // and 32,000 give 18,000; a larger expense prints with a minus sign.
            summary.Inlines.Add(
                new Run($"収支：{totalIncome - totalExpense:N0} 円"));

            document.Blocks.Add(summary);

            return document;
        }

        /// <summary>
        /// Filters the given entries to selectedYear itself and also loads bad-debt write-offs,
        /// recoveries and the opening balance through DataService. It prints three headline
        /// paragraphs followed by a twelve-row monthly table.
        /// </summary>
        public static FlowDocument CreateAnnualSummaryDocument(
    List<BookEntry> entries,
    int selectedYear,
    bool landscape)
        {
            // Same orientation swap as the history report; every table width below follows from
            // pageWidth.
            double pageWidth = landscape ? 1122 : 793;
            double pageHeight = landscape ? 793 : 1122;

            var document = new FlowDocument
            {
                PageWidth = pageWidth,
                PageHeight = pageHeight,
                PagePadding = new Thickness(40),
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI"),
                FontSize = 12
            };

            // タイトル
            var title = new Paragraph(
                new Run("fendalor 帳簿管理　年間集計"))
            {
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Blocks appear in the order they are added: title, year line, balances, settlement
            // breakdown, tax summary, then the monthly table.
            document.Blocks.Add(title);

            // 表示年度
            var targetYearInfo = new Paragraph(
                new Run($"表示年度：{selectedYear}年"))
            {
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };

            document.Blocks.Add(targetYearInfo);


            // Each total is a gross amount paired with its tax amount; income is also split three
            // ways by settlement status.
            decimal totalIncome = 0;
            decimal totalExpense = 0;

            decimal totalIncomeTax = 0;
            decimal totalExpenseTax = 0;

            decimal settledIncome = 0;
            decimal settledIncomeTax = 0;

            decimal unsettledIncome = 0;
            decimal unsettledIncomeTax = 0;

            decimal unpayableIncome = 0;
            decimal unpayableIncomeTax = 0;

            decimal badDebtWriteOff = 0;
            decimal badDebtWriteOffTax = 0;

            decimal badDebtRecovery = 0;
            decimal badDebtRecoveryTax = 0;

            // 貸倒処理
            var badDebtRecords = DataService.LoadBadDebtRecords();

            // 貸倒回収
            var badDebtRecoveries = DataService.LoadBadDebtRecoveryRecords();

            // Write-off records are kept to the selected year using only their own BadDebtDate,
            // independent of the entries loop below.
            foreach (var record in badDebtRecords)
            {
                if (record.BadDebtDate.Year != selectedYear)
                {
                    continue;
                }

                badDebtWriteOff += record.GrossAmount;
                badDebtWriteOffTax += record.TaxAmount;
            }

            // Recoveries are filtered the same way but on RecoveryDate, so a write-off and its
            // recovery can fall in different years.
            foreach (var record in badDebtRecoveries)
            {
                if (record.RecoveryDate.Year != selectedYear)
                {
                    continue;
                }

                badDebtRecovery += record.GrossAmount;
                badDebtRecoveryTax += record.TaxAmount;
            }

            // Entries outside selectedYear are skipped, so every annual total covers one calendar
            // year of entry dates.
            foreach (var entry in entries)
            {
                if (entry.Date.Year != selectedYear)
                {
                    continue;
                }

                // Income is split by settlement status. Unsettled (未決済) and unpayable (決済不能) get
                // their own buckets, and any other status, including null or empty, counts as
                // settled. Settled, unsettled and unpayable therefore always add up to
                // totalIncome.
                if (entry.Type == "収入")
                {
                    totalIncome += entry.Amount;
                    totalIncomeTax += entry.TaxAmount;

                    // ==============================
                    // 決済状態別
                    // ==============================

                    if (entry.SettlementStatus == "未決済")
                    {
                        unsettledIncome += entry.Amount;
                        unsettledIncomeTax += entry.TaxAmount;
                    }
                    else if (entry.SettlementStatus == "決済不能")
                    {
                        unpayableIncome += entry.Amount;
                        unpayableIncomeTax += entry.TaxAmount;
                    }
                    else
                    {
                        settledIncome += entry.Amount;
                        settledIncomeTax += entry.TaxAmount;
                    }
                }
                else if (entry.Type == "支出")
                {
                    // Expenses carry no settlement split; only their gross and tax totals are
                    // kept.
                    totalExpense += entry.Amount;
                    totalExpenseTax += entry.TaxAmount;
                }
            }

            // A year with no stored opening balance starts from 0 instead of failing.
            var openingBalance = DataService.LoadYearOpeningBalance(selectedYear) ?? 0;

            // The annual balance uses only entry amounts; the bad-debt figures are printed but
            // never added into any balance.
            var annualBalance = totalIncome - totalExpense;

            // For example, opening 100,000, income 80,000 and expense 30,000 give an annual
            // balance of 50,000 and an ending balance of 150,000.
            var endingBalance = openingBalance + annualBalance;

            var openingInfo = new Paragraph
            {
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Four figures share one centred line separated by full-width spaces; the LineBreak
            // below moves the annual balance onto its own line.
            openingInfo.Inlines.Add(
                new Run($"年度開始残高：{openingBalance:N0} 円" + "　　　"));

            openingInfo.Inlines.Add(
                new Run($"年間収入（税込）：{totalIncome:N0} 円" + "　　　"));

            openingInfo.Inlines.Add(
                new Run($"年間支出（税込）：{totalExpense:N0} 円" + "　　　"));

            openingInfo.Inlines.Add(
                new Run($"年末残高：{endingBalance:N0} 円"));

            openingInfo.Inlines.Add(new LineBreak());

            openingInfo.Inlines.Add(
                new Run($"年間収支（税込）：{annualBalance:N0} 円"));

            document.Blocks.Add(openingInfo);

            var paymentStatusInfo = new Paragraph
            {
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Each settlement bucket prints its gross amount with its own tax amount in
            // parentheses.
            paymentStatusInfo.Inlines.Add(
            new Run($"決済済：{settledIncome:N0} 円（消費税 {settledIncomeTax:N0} 円）" + "　　"));

            paymentStatusInfo.Inlines.Add(
                new Run($"未決済：{unsettledIncome:N0} 円（消費税 {unsettledIncomeTax:N0} 円）" + "　　"));

            paymentStatusInfo.Inlines.Add(
                new Run($"決済不能：{unpayableIncome:N0} 円（消費税 {unpayableIncomeTax:N0} 円）"));

            // The break separates the three settlement buckets from the two bad-debt figures on
            // the next line.
            paymentStatusInfo.Inlines.Add(new LineBreak());

            paymentStatusInfo.Inlines.Add(
                new Run($"貸倒処理済：{badDebtWriteOff:N0} 円（消費税 {badDebtWriteOffTax:N0} 円）" + "　　"));

            // The recovery's gross and tax are printed as two separate runs, unlike the write-off,
            // which shows its tax in parentheses.
            paymentStatusInfo.Inlines.Add(
                new Run($"貸倒回収：{badDebtRecovery:N0} 円" + "　　"));

            paymentStatusInfo.Inlines.Add(
                new Run($"貸倒回収消費税：{badDebtRecoveryTax:N0} 円"));

            document.Blocks.Add(paymentStatusInfo);

            var taxSummaryInfo = new Paragraph
            {
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            // These four tax figures are listed side by side; no net tax is computed or printed
            // from them.
            taxSummaryInfo.Inlines.Add(
                new Run($"消費税集計　売上消費税：{totalIncomeTax:N0} 円" + "　　"));

            taxSummaryInfo.Inlines.Add(
                new Run($"支出消費税：{totalExpenseTax:N0} 円" + "　　"));

            taxSummaryInfo.Inlines.Add(
                new Run($"貸倒控除消費税：{badDebtWriteOffTax:N0} 円" + "　　"));

            taxSummaryInfo.Inlines.Add(
                new Run($"貸倒回収消費税：{badDebtRecoveryTax:N0} 円"));

            document.Blocks.Add(taxSummaryInfo);

            // Same 100-unit reduction as the history report; the seven fractions below sum to
            // exactly 1.0, so the table fills tableWidth.
            double tableWidth = pageWidth - 100;

            var table = new Table
            {
                CellSpacing = 0
            };

            // 7列
            double[] widths =
            {
                0.07, // 月
                0.15, // 前月繰越
                0.15, // 収入（税込）
                0.13, // 収入消費税
                0.15, // 支出（税込）
                0.13, // 支出消費税
                0.22  // 月末残高
            };

            foreach (var width in widths)
            {
                table.Columns.Add(new TableColumn
                {
                    Width = new GridLength(tableWidth * width)
                });
            }

            // As in the history report, the header is just the first row of the single row group.
            var group = new TableRowGroup();

            table.RowGroups.Add(group);

            // ヘッダー
            var header = new TableRow();

            // Header order must match the seven width fractions and the seven cells added per
            // month below.
            header.Cells.Add(CreateCell("月", true));
            header.Cells.Add(CreateCell("前月繰越", true));

            header.Cells.Add(CreateCell("収入（税込）", true));
            header.Cells.Add(CreateCell("収入消費税", true));

            header.Cells.Add(CreateCell("支出（税込）", true));
            header.Cells.Add(CreateCell("支出消費税", true));

            header.Cells.Add(CreateCell("月末残高", true));

            group.Rows.Add(header);

            // 前月繰越
            decimal previousBalance = openingBalance;

            // 月別集計用
            for (int month = 1; month <= 12; month++)
            {
                // The full entry list is scanned once per month, twelve passes in all, each
                // keeping only entries whose year and month both match.
                decimal monthlyIncome = 0;
                decimal monthlyIncomeTax = 0;

                decimal monthlyExpense = 0;
                decimal monthlyExpenseTax = 0;

                foreach (var entry in entries)
                {
                    if (entry.Date.Year != selectedYear ||
                        entry.Date.Month != month)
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
                // Each month ends at its carry-in plus income minus expense. With opening 100,000,
                // January income 20,000 and expense 5,000, January ends at 115,000, and February's
                // carry-in cell then shows 115,000.
                var monthEndingBalance =
                       previousBalance +
                       monthlyIncome -
                       monthlyExpense;

                var row = new TableRow();

                row.Cells.Add(CreateCell($"{month}月"));

                row.Cells.Add(CreateCell($"{previousBalance:N0} 円"));

                row.Cells.Add(CreateCell($"{monthlyIncome:N0} 円"));
                row.Cells.Add(CreateCell($"{monthlyIncomeTax:N0} 円"));

                row.Cells.Add(CreateCell($"{monthlyExpense:N0} 円"));
                row.Cells.Add(CreateCell($"{monthlyExpenseTax:N0} 円"));

                row.Cells.Add(CreateCell($"{monthEndingBalance:N0} 円"));

                group.Rows.Add(row);

                // Carrying the ending into the next iteration chains the months. December's ending
                // therefore equals the year-end balance printed above, because both sum the same
                // entries of selectedYear.
                previousBalance = monthEndingBalance;
            }

            // The table is added last, after the three headline paragraphs.
            document.Blocks.Add(table);

            return document;
        }

        /// <summary>
        /// Always builds and prints this report in landscape; there is no preview step, so the user
        /// goes straight to the print dialog.
        /// </summary>
        public static void PrintCarryForward(int selectedYear)
        {
            var document = CreateCarryForwardDocument(selectedYear, true);

            PrintDocument(document, true);
        }

        /// <summary>
        /// Loads the opening balance and all entries itself, so the caller supplies only the year
        /// and the orientation.
        /// </summary>
        public static FlowDocument CreateCarryForwardDocument(int selectedYear, bool landscape)
        {
            double pageWidth = landscape ? 1122 : 793;
            double pageHeight = landscape ? 793 : 1122;

            var document = new FlowDocument
            {
                PageWidth = pageWidth,
                PageHeight = pageHeight,
                PagePadding = new Thickness(40),
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI"),
                FontSize = 12
            };

            var title = new Paragraph(
                new Run("fendalor 帳簿管理　繰越管理"))
            {
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            document.Blocks.Add(title);

            // As in the annual summary, a missing opening balance starts the chain at 0.
            var openingBalance = DataService.LoadYearOpeningBalance(selectedYear) ?? 0;

            var info = new Paragraph
            {
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 20)
            };

            info.Inlines.Add(new Run($"表示年度：{selectedYear}年　　"));

            info.Inlines.Add(
                new Run($"年度開始残高：{openingBalance:N0} 円"));

            document.Blocks.Add(info);

            // All entries are loaded once; the per-month queries below filter this in-memory list.
            var entries = DataService.LoadEntries();

            double tableWidth = pageWidth - 100;

            var table = new Table
            {
                CellSpacing = 0
            };

            // 5列
            double[] widths =
            {
                0.10, // 月
                0.225,// 前月繰越
                0.225,// 当月収入
                0.225,// 当月支出
                0.225 // 月末残高
            };

            // The five fractions sum to 1.0; the four money columns share the width equally at
            // 0.225 each.
            foreach (var width in widths)
            {
                table.Columns.Add(new TableColumn
                {
                    Width = new GridLength(tableWidth * width)
                });
            }

            var group = new TableRowGroup();

            table.RowGroups.Add(group);

            // ヘッダー
            var header = new TableRow();

            // Header order must match the widths and the five cells added per month.
            header.Cells.Add(CreateCell("月", true));
            header.Cells.Add(CreateCell("前月繰越", true));

            header.Cells.Add(CreateCell("当月収入", true));
            header.Cells.Add(CreateCell("当月支出", true));

            header.Cells.Add(CreateCell("月末残高", true));

            group.Rows.Add(header);

            // carryForward starts at the opening balance and after each month holds that month's
            // ending balance.
            decimal carryForward = openingBalance;

            for (int month = 1; month <= 12; month++)
            {
                // Sum over an empty selection gives 0, so a month with no entries prints 0 and
                // carries the balance through unchanged.
                decimal income = entries
                    .Where(x =>
                        x.Date.Year == selectedYear &&
                        x.Date.Month == month &&
                        x.Type == "収入")
                    .Sum(x => x.Amount);

                // Income and expense are two separate filtered passes over the whole list for
                // every month, 24 passes in total.
                decimal expense = entries
                    .Where(x =>
                        x.Date.Year == selectedYear &&
                        x.Date.Month == month &&
                        x.Type == "支出")
                    .Sum(x => x.Amount);

                // Same arithmetic as the annual summary's monthly table, so for the same data both
                // reports print identical month-end balances.
                decimal endingBalance =
                    carryForward + income - expense;

                var row = new TableRow();

                row.Cells.Add(CreateCell($"{month}月"));

                row.Cells.Add(CreateCell($"{carryForward:N0} 円"));

                row.Cells.Add(CreateCell($"{income:N0} 円"));

                row.Cells.Add(CreateCell($"{expense:N0} 円"));

                row.Cells.Add(CreateCell($"{endingBalance:N0} 円"));

                group.Rows.Add(row);

                // After December this holds the year-end figure that the closing paragraph prints.
                carryForward = endingBalance;
            }

            document.Blocks.Add(table);

            var finalBalance = new Paragraph
            {
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 15, 0, 0)
            };

            finalBalance.Inlines.Add(
                new Run($"年末残高：{carryForward:N0} 円"));

            document.Blocks.Add(finalBalance);

            return document;
        }

        /// <summary>
        /// Always landscape and always printed directly without a preview, like the carry-forward
        /// report.
        /// </summary>
        public static void PrintBudgetComparison(
    int selectedYear,
    string selectedType,
    string selectedItem)
        {
            var document = CreateBudgetComparisonDocument(
                selectedYear,
                selectedType,
                selectedItem,
                true);

            PrintDocument(document, true);
        }

        /// <summary>
        /// Compares monthly budgets for one type and item in one year with the matching entry
        /// totals, then prints yearly sums of budget, actual and difference.
        /// </summary>
        public static FlowDocument CreateBudgetComparisonDocument(
    int selectedYear,
    string selectedType,
    string selectedItem,
    bool landscape)
        {
            double pageWidth = landscape ? 1122 : 793;
            double pageHeight = landscape ? 793 : 1122;

            var document = new FlowDocument
            {
                PageWidth = pageWidth,
                PageHeight = pageHeight,
                PagePadding = new Thickness(40),
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI"),
                FontSize = 12
            };

            var title = new Paragraph(
                new Run("fendalor 帳簿管理　予算実績比較"))
            {
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            document.Blocks.Add(title);

            // The condition line echoes the three selections exactly as they are also used for
            // matching below.
            var condition = new Paragraph
            {
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 20)
            };

            condition.Inlines.Add(
                new Run($"表示年度：{selectedYear}年　　"));

            condition.Inlines.Add(
                new Run("収支区分：" + selectedType + "　　"));

            condition.Inlines.Add(
                new Run("項目：" + selectedItem));

            document.Blocks.Add(condition);

            // The budgets come back as a month-keyed lookup for this year, type and item; the loop
            // below reads it only through TryGetValue.
            var budgets = DataService.LoadBudgets(
                selectedYear,
                selectedType,
                selectedItem);

            // Every entry is loaded, and the per-month query below narrows them to this year, type
            // and item.
            var entries = DataService.LoadEntries();

            decimal totalBudget = 0;

            decimal totalActual = 0;

            // The four fractions sum to 1.0, with the month column at a tenth and three equal
            // money columns.
            double tableWidth = pageWidth - 100;

            var table = new Table
            {
                CellSpacing = 0
            };
            // 4列
            double[] widths =
            {
                0.10,
                0.30,
                0.30,
                0.30
            };

            foreach (var width in widths)
            {
                table.Columns.Add(
                    new TableColumn
                    {
                        Width = new GridLength(tableWidth * width)
                    });
            }

            var group = new TableRowGroup();
            table.RowGroups.Add(group);

            var header = new TableRow();

            // Header order must match the four cells added per month.
            header.Cells.Add(CreateCell("月", true));
            header.Cells.Add(CreateCell("予算", true));
            header.Cells.Add(CreateCell("実績", true));
            header.Cells.Add(CreateCell("差額", true));

            group.Rows.Add(header);

            for (int month = 1; month <= 12; month++)
            {
                decimal budget = 0;
                // A month with no budget entry counts as a budget of 0, so its whole actual amount
                // shows as the difference.
                if (budgets.TryGetValue(month, out var value))
                {
                    budget = value;
                }

                // Matching requires exact equality on type and item strings; gross Amount is
                // summed and tax is not separated.
                decimal actual = entries
                    .Where(x =>
                        x.Date.Year == selectedYear &&
                        x.Date.Month == month &&
                        x.Type == selectedType &&
                        x.Item == selectedItem)
                    .Sum(x => x.Amount);

                // The difference is actual minus budget: a budget of 30,000 with an actual of
                // 34,500 prints 4,500, and spending below budget prints a negative figure.
                decimal difference = actual - budget;

                // Totals add every month, including months where budget and actual are both 0.
                totalBudget += budget;

                totalActual += actual;

                var row = new TableRow();

                row.Cells.Add(
                    CreateCell($"{month}月"));

                row.Cells.Add(
                    CreateCell($"{budget:N0} 円"));

                row.Cells.Add(
                    CreateCell($"{actual:N0} 円"));

                row.Cells.Add(
                    CreateCell($"{difference:N0} 円"));

                group.Rows.Add(row);
            }

            document.Blocks.Add(table);

            // This equals the sum of the twelve monthly differences, since both totals cover the
            // same months.
            var totalDifference =
                totalActual - totalBudget;

            var totalInfo = new Paragraph
            {
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 15, 0, 0)
            };

            totalInfo.Inlines.Add(
                new Run($"年間予算：{totalBudget:N0} 円　　"));

            totalInfo.Inlines.Add(
                new Run($"年間実績：{totalActual:N0} 円　　"));

            totalInfo.Inlines.Add(
                new Run($"年間差額：{totalDifference:N0} 円"));

            document.Blocks.Add(totalInfo);

            return document;
        }

        /// <summary>
        /// Always landscape and printed directly, without a preview.
        /// </summary>
        public static void PrintTaxRateAnnualSummary(int selectedYear)
        {
            var document = CreateTaxRateAnnualSummaryDocument(
                selectedYear,
                true);

            PrintDocument(document, true);
        }

        /// <summary>
        /// Groups the year's entries into four fixed tax-category rows, splitting entries with
        /// mixed tax rates by their detail lines, and prints gross and tax for income and expense
        /// per row.
        /// </summary>
        public static FlowDocument CreateTaxRateAnnualSummaryDocument(
            int selectedYear,
            bool landscape)
        {
            double pageWidth = landscape ? 1122 : 793;
            double pageHeight = landscape ? 793 : 1122;

            var document = new FlowDocument
            {
                PageWidth = pageWidth,
                PageHeight = pageHeight,
                PagePadding = new Thickness(40),
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI"),
                FontSize = 12
            };

            var title = new Paragraph(
                new Run("fendalor 帳簿管理　税率別年間集計"))
            {
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            document.Blocks.Add(title);

            var condition = new Paragraph(
                new Run($"表示年度：{selectedYear}年"))
            {
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };

            document.Blocks.Add(condition);

            // The row order is fixed: FindTaxRatePrintRow returns rows by index 0 to 3, so
            // reordering or inserting rows here would misroute amounts.
            var summaryRows = new List<TaxRatePrintSummaryRow>
            {
                new()
                {
                    TaxCategory = "標準税率 10%"
                },

                new()
                {
                    TaxCategory = "軽減税率 8%"
                },

                new()
                {
                    TaxCategory = "非課税"
                },

                new()
                {
                    TaxCategory = "対象外"
                }
            };

            // Only entries dated in selectedYear are kept before grouping.
            var entries = DataService
                .LoadEntries()
                .Where(x => x.Date.Year == selectedYear)
                .ToList();

            foreach (var entry in entries)
            {
                // A mixed-rate entry (混合税率) is split into its stored detail lines, loaded per
                // entry Id, and each line is routed by its own category and rate. The entry's own
                // Amount is never added for such entries.
                if (entry.TaxCategory == "混合税率")
                {
                    var details = DataService.LoadBookEntryTaxDetails(entry.Id);

                    foreach (var detail in details)
                    {
                        var targetRow =
                            FindTaxRatePrintRow(
                                summaryRows,
                                detail.TaxCategory,
                                detail.TaxRate);

                        // A detail line that fits none of the four rows is dropped without being
                        // counted anywhere.
                        if (targetRow == null)
                        {
                            continue;
                        }

                        AddTaxRatePrintAmount(
                            targetRow,
                            entry.Type,
                            detail.GrossAmount,
                            detail.TaxAmount);
                    }

                    // Skips the single-rate path below, so a mixed entry is never counted twice.
                    continue;
                }

                // A single-rate entry is routed by its own category and rate and adds its gross
                // Amount and TaxAmount.
                var singleTargetRow =
                    FindTaxRatePrintRow(
                        summaryRows,
                        entry.TaxCategory,
                        entry.TaxRate);

                // As with detail lines, an entry matching no row is left out of the table.
                if (singleTargetRow == null)
                {
                    continue;
                }

                AddTaxRatePrintAmount(
                    singleTargetRow,
                    entry.Type,
                    entry.Amount,
                    entry.TaxAmount);
            }

            double tableWidth = pageWidth - 100;

            var table = new Table
            {
                CellSpacing = 0
            };

            // 5列
            double[] widths =
            {
                0.20,
                0.20,
                0.20,
                0.20,
                0.20
            };

            // Five equal columns, each 0.20 of tableWidth.
            foreach (var width in widths)
            {
                table.Columns.Add(
                    new TableColumn
                    {
                        Width = new GridLength(tableWidth * width)
                    });
            }

            var group = new TableRowGroup();
            table.RowGroups.Add(group);

            var header = new TableRow();

            // Header order must match the five cells added per summary row.
            header.Cells.Add(CreateCell("税区分", true));
            header.Cells.Add(CreateCell("売上（税込）", true));
            header.Cells.Add(CreateCell("売上消費税", true));
            header.Cells.Add(CreateCell("支出（税込）", true));
            header.Cells.Add(CreateCell("支出消費税", true));

            group.Rows.Add(header);

            // All four rows are printed even when their amounts are all zero.
            foreach (var row in summaryRows)
            {
                var printRow = new TableRow();

                printRow.Cells.Add(CreateCell(row.TaxCategory));
                printRow.Cells.Add(CreateCell($"{row.IncomeGross:N0} 円"));
                printRow.Cells.Add(CreateCell($"{row.IncomeTax:N0} 円"));
                printRow.Cells.Add(CreateCell($"{row.ExpenseGross:N0} 円"));
                printRow.Cells.Add(CreateCell($"{row.ExpenseTax:N0} 円"));

                group.Rows.Add(printRow);
            }

            document.Blocks.Add(table);

            return document;
        }

        /// <summary>
        /// Accumulator for one printed row; the builder creates exactly four of them and fills them
        /// through AddTaxRatePrintAmount.
        /// </summary>
        private class TaxRatePrintSummaryRow
        {
            public string TaxCategory { get; set; } = "";

            public decimal IncomeGross { get; set; }

            public decimal IncomeTax { get; set; }

            public decimal ExpenseGross { get; set; }

            public decimal ExpenseTax { get; set; }
        }

        /// <summary>
        /// Maps a category and rate to one of the four summary rows. The checks run in order and
        /// the first match wins, so a rate of 10 goes to the standard-rate row even if the category
        /// text says otherwise. A null category is treated as empty, and a null rate fails both
        /// numeric tests. For example, category " 8% " trims to "8%" and returns rows[1].
        /// </summary>
        private static TaxRatePrintSummaryRow? FindTaxRatePrintRow(
            List<TaxRatePrintSummaryRow> rows,
            string? taxCategory,
            decimal? taxRate)
        {
            var normalizedCategory =
                (taxCategory ?? "").Trim();

            if (taxRate == 10 ||
                normalizedCategory == "標準税率" ||
                normalizedCategory == "標準税率 10%" ||
                normalizedCategory == "10%")
            {
                return rows[0];
            }

            if (taxRate == 8 ||
                normalizedCategory == "軽減税率" ||
                normalizedCategory == "軽減税率 8%" ||
                normalizedCategory == "8%")
            {
                return rows[1];
            }

            // Tax-exempt (非課税) and out-of-scope (対象外) are matched by category text only, never by
            // rate.
            if (normalizedCategory == "非課税")
            {
                return rows[2];
            }

            if (normalizedCategory == "対象外")
            {
                return rows[3];
            }

            // null tells the caller to skip the amount.
            return null;
        }

        /// <summary>
        /// Adds the gross and tax to the income columns for the income type or to the expense
        /// columns for the expense type; any other type string leaves the row unchanged.
        /// </summary>
        private static void AddTaxRatePrintAmount(
            TaxRatePrintSummaryRow row,
            string type,
            decimal grossAmount,
            decimal taxAmount)
        {
            if (type == "収入")
            {
                row.IncomeGross += grossAmount;
                row.IncomeTax += taxAmount;

                return;
            }

            if (type == "支出")
            {
                row.ExpenseGross += grossAmount;
                row.ExpenseTax += taxAmount;
            }
        }

        /// <summary>
        /// Filters the given entries by exact year, type and item, then prints the yearly totals
        /// above a twelve-row monthly table.
        /// </summary>
        public static FlowDocument CreateItemSummaryDocument(
            List<BookEntry> entries,
            int selectedYear,
            string selectedType,
            string selectedItem,
            bool landscape)
        {
            double pageWidth = landscape ? 1122 : 793;
            double pageHeight = landscape ? 793 : 1122;

            var document = new FlowDocument
            {
                PageWidth = pageWidth,
                PageHeight = pageHeight,
                PagePadding = new Thickness(40),
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI"),
                FontSize = 12
            };

            var title = new Paragraph(
                new Run("fendalor 帳簿管理　項目別集計"))
            {
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            document.Blocks.Add(title);

            // 条件表示
            var condition = new Paragraph
            {
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };

            condition.Inlines.Add(
                new Run($"表示年度：{selectedYear}年　　"));

            condition.Inlines.Add(
                new Run("収支区分：" + selectedType + "　　"));

            condition.Inlines.Add(
                new Run("項目：" + selectedItem));

            document.Blocks.Add(condition);

            // The totals and the monthly arrays are filled in the same pass, so the yearly figures
            // always equal the sum of the twelve monthly cells.
            decimal totalAmount = 0;
            decimal totalExcludedAmount = 0;
            decimal totalTaxAmount = 0;

            // Arrays are indexed by month minus one, so March lands in index 2.
            var monthlyAmounts = new decimal[12];
            var monthlyExcludedAmounts = new decimal[12];
            var monthlyTaxAmounts = new decimal[12];

            foreach (var entry in entries)
            {
                if (entry.Date.Year != selectedYear)
                {
                    continue;
                }

                if (entry.Type != selectedType)
                {
                    continue;
                }

                if (entry.Item != selectedItem)
                {
                    continue;
                }

                // Month is always 1 to 12, so the index stays inside the twelve-element arrays.
                var monthIndex = entry.Date.Month - 1;

                monthlyAmounts[monthIndex] += entry.Amount;
                monthlyExcludedAmounts[monthIndex] += entry.TaxExcludedAmount;
                monthlyTaxAmounts[monthIndex] += entry.TaxAmount;

                totalAmount += entry.Amount;
                totalExcludedAmount += entry.TaxExcludedAmount;
                totalTaxAmount += entry.TaxAmount;
            }

            // The totals paragraph is added before the table, so it prints above the monthly
            // breakdown.
            var totalInfo = new Paragraph
            {
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            };

            totalInfo.Inlines.Add(
                new Run($"年間合計（税込）：{totalAmount:N0} 円" + "　　　"));

            totalInfo.Inlines.Add(
                new Run($"年間税抜金額：{totalExcludedAmount:N0} 円" + "　　　"));

            totalInfo.Inlines.Add(
                new Run($"年間消費税額：{totalTaxAmount:N0} 円"));

            document.Blocks.Add(totalInfo);

            double tableWidth = pageWidth - 100;

            var table = new Table
            {
                CellSpacing = 0
            };

            // 4列
            double[] widths =
            {
                0.15,
                0.283,
                0.283,
                0.284
            };

            // The four fractions sum to exactly 1.0.
            foreach (var width in widths)
            {
                table.Columns.Add(new TableColumn
                {
                    Width = new GridLength(tableWidth * width)
                });
            }

            var group = new TableRowGroup();

            table.RowGroups.Add(group);

            // ヘッダー行
            var header = new TableRow();

            // Header order must match the four cells added per month.
            header.Cells.Add(CreateCell("月", true));
            header.Cells.Add(CreateCell("金額（税込）", true));
            header.Cells.Add(CreateCell("税抜金額", true));
            header.Cells.Add(CreateCell("消費税額", true));

            group.Rows.Add(header);

            // 月別集計
            for (int month = 1; month <= 12; month++)
            {
                // Months with no matching entries print 0 from the zero-initialised arrays.
                var row = new TableRow();

                row.Cells.Add(
                    CreateCell($"{month}月"));

                row.Cells.Add(
                    CreateCell($"{monthlyAmounts[month - 1]:N0} 円"));

                row.Cells.Add(
                    CreateCell($"{monthlyExcludedAmounts[month - 1]:N0} 円"));

                row.Cells.Add(
                    CreateCell($"{monthlyTaxAmounts[month - 1]:N0} 円"));

                group.Rows.Add(row);
            }

            document.Blocks.Add(table);

            return document;
        }

        /// <summary>
        /// Unlike the generic PrintDocument, this builds the history document only after the
        /// dialog, so its page size follows the orientation finally chosen for printing.
        /// </summary>
        public static void PrintHistoryDocument(
    List<VelviVex.BookEntry> entries,
    string yearText,
    string monthText,
    string typeText,
    string itemText,
    bool previewLandscape)
        {
            // The license check runs before any dialog opens; when it fails an information box is
            // shown and nothing is printed.
            if (!LicenseService.CanUseFullFeatures())
            {
                MessageBox.Show(
                    "試用期間が終了しているため、印刷・PDF出力は利用できません。\n\n" +
                    "ライセンス情報から正規ライセンスを登録してください。",
                    "機能制限",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var printDialog = new System.Windows.Controls.PrintDialog();

            // Presetting the ticket makes the dialog open with the preview's orientation already
            // selected.
            if (printDialog.PrintTicket != null)
            {
                printDialog.PrintTicket.PageOrientation =
                    previewLandscape
                        ? System.Printing.PageOrientation.Landscape
                        : System.Printing.PageOrientation.Portrait;
            }

            // Anything other than true, whether cancel or closing the dialog, ends without
            // printing.
            bool? result = printDialog.ShowDialog();

            if (result != true)
            {
                return;
            }

            // The preview orientation is kept unless the ticket reports an orientation after the
            // dialog closes.
            bool printLandscape = previewLandscape;

            if (printDialog.PrintTicket != null &&
                printDialog.PrintTicket.PageOrientation != null)
            {
                var orientation = printDialog.PrintTicket.PageOrientation.Value;

                // Both landscape variants count as landscape, so reverse landscape still gets the
                // wide 1122 by 793 layout.
                printLandscape =
                    orientation == System.Printing.PageOrientation.Landscape ||
                    orientation == System.Printing.PageOrientation.ReverseLandscape;
            }

            var flowDocument = CreateHistoryDocument(
                entries,
                yearText,
                monthText,
                typeText,
                itemText,
                printLandscape);

            // The FlowDocument is copied into fixed pages before printing, so the printed pages
            // match the fixed page size set by the builder.
            var fixedDocument = CreatePreviewDocument(flowDocument);
            printDialog.PrintDocument(
                fixedDocument.DocumentPaginator,
                "アイト帳簿管理");
        }

        /// <summary>
        /// Prints a document that was already built with its own page size. The license check and
        /// the dialog come first; the ticket's orientation is set from the landscape flag only
        /// after the user confirms.
        /// </summary>
        public static void PrintDocument(
            FlowDocument document,
            bool landscape)
        {
            // Same license gate and message as PrintHistoryDocument; nothing is printed when it
            // fails.
            if (!LicenseService.CanUseFullFeatures())
            {
                MessageBox.Show(
                    "試用期間が終了しているため、印刷・PDF出力は利用できません。\n\n" +
                    "ライセンス情報から正規ライセンスを登録してください。",
                    "機能制限",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var printDialog = new System.Windows.Controls.PrintDialog();

            // A cancelled dialog returns before the ticket is touched or the document is
            // converted.
            bool? result = printDialog.ShowDialog();

            if (result != true)
            {
                return;
            }

            if (printDialog.PrintTicket != null)
            {
                printDialog.PrintTicket.PageOrientation =
                    landscape
                        ? System.Printing.PageOrientation.Landscape
                        : System.Printing.PageOrientation.Portrait;
            }

            // Conversion goes through the same CreatePreviewDocument path used by
            // PrintHistoryDocument.
            var fixedDocument = CreatePreviewDocument(document);

            printDialog.PrintDocument(
                fixedDocument.DocumentPaginator,
                "アイト帳簿管理");
        }

        /// <summary>
        /// Turns a FlowDocument into a FixedDocument of the same page size by asking its paginator
        /// for pages one by one, painting each page's visual onto a full-page rectangle and
        /// stopping at the first missing page.
        /// </summary>
        public static System.Windows.Documents.FixedDocument CreatePreviewDocument(FlowDocument flowDocument)
        {
            // Any FlowDocument can be used as an IDocumentPaginatorSource; its paginator lays the
            // content out at the document's PageWidth and PageHeight.
            var paginator = ((IDocumentPaginatorSource)flowDocument).DocumentPaginator;

            var fixedDocument = new System.Windows.Documents.FixedDocument();
            // The fixed document's page size is copied from the flow document, so both report the
            // same dimensions to the printer.
            fixedDocument.DocumentPaginator.PageSize =
                new System.Windows.Size(
                    flowDocument.PageWidth,
                    flowDocument.PageHeight);

            int pageNumber = 0;

            while (true)
            {
                var documentPage = paginator.GetPage(pageNumber);

                // DocumentPage.Missing marks the first index past the last page, so the loop ends
                // after the last real page.
                if (documentPage == System.Windows.Documents.DocumentPage.Missing)
                {
                    break;
                }

                var fixedPage = new System.Windows.Documents.FixedPage
                {
                    Width = flowDocument.PageWidth,
                    Height = flowDocument.PageHeight
                };

                // A VisualBrush paints the page's visual, so the rectangle shows the laid-out flow
                // page without copying its elements.
                var visualBrush = new System.Windows.Media.VisualBrush(documentPage.Visual);

                // The rectangle covers the whole fixed page, which keeps the page at the same
                // scale as the original.
                var rectangle = new Rectangle
                {
                    Width = flowDocument.PageWidth,
                    Height = flowDocument.PageHeight,
                    Fill = visualBrush
                };

                fixedPage.Children.Add(rectangle);

                // PageContent takes its FixedPage through IAddChild before being appended, so page
                // order matches the paginator's order.
                var pageContent = new System.Windows.Documents.PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
                fixedDocument.Pages.Add(pageContent);

                pageNumber++;
            }

            return fixedDocument;
        }

        /// <summary>
        /// Every table cell in the reports comes from here, with the same thin gray border and
        /// padding; header cells are additionally bold and centred.
        /// </summary>
        private static TableCell CreateCell(string text, bool header = false)
        {
            var paragraph = new Paragraph(new Run(text))
            {
                Margin = new Thickness(2)
            };

            if (header)
            {
                paragraph.FontWeight = FontWeights.Bold;
                paragraph.TextAlignment = TextAlignment.Center;
            }

            // A border of 0.5 on each cell, with CellSpacing 0 on the tables, draws the grid lines
            // between cells.
            var cell = new TableCell(paragraph)
            {
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4)
            };

            return cell;
        }
    }
}
