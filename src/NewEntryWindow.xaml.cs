/*
 * Form for adding a new income or expense book entry, or editing an existing one, with a live tax
 * preview and the settlement fields. The two constructors fill the controls first and attach the
 * change handlers afterwards, so setting the starting values triggers none of the cascading rules.
 * Tax is always worked out from tax-inclusive amounts and rounded down. Registering checks the
 * input in a fixed order, builds one entry plus one or two tax detail rows and saves both through
 * DataService. It then clears the amount fields for the next entry while keeping the date, type,
 * item and payment method.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex;

public partial class NewEntryWindow : Window
{
    /// <summary>
    /// Null while adding; when editing, it holds the entry whose Id the saved record keeps. It is
    /// set back to null after one update.
    /// </summary>
    private BookEntry? editingEntry;

    public NewEntryWindow(int selectedYear)
    {
        InitializeComponent();

        // Keeps the default date inside the year being viewed: today for the current year,
        // otherwise 1 January of the chosen year.
        if (selectedYear == System.DateTime.Today.Year)
        {
            dpDate.SelectedDate = System.DateTime.Today;
        }
        else
        {
            dpDate.SelectedDate = new System.DateTime(selectedYear, 1, 1);
        }

        cmbType.Items.Add("支出");
        cmbType.Items.Add("収入");

        LoadPaymentMethods();

        cmbType.SelectedItem = "支出";
        LoadItems("支出");

        cmbTaxCategory.SelectedIndex = 0;
        // The status list is ordered 未決済, 決済済, 決済不能, so index 1 is 決済済.
        cmbSettlementStatus.SelectedIndex = 1; // 既定は「決済済」

        dpSettlementDueDate.SelectedDate = null;
        // The settlement date starts equal to the entry date, matching the default status 決済済.
        dpSettlementDate.SelectedDate = dpDate.SelectedDate;

        // The handlers are attached only after the defaults are set, so those assignments do not
        // trigger them.
        txtAmount.TextChanged += TaxInput_Changed;
        txtMixed10Amount.TextChanged += TaxInput_Changed;
        txtMixed8Amount.TextChanged += TaxInput_Changed;
        cmbTaxCategory.SelectionChanged += cmbTaxCategory_SelectionChanged;
        cmbSettlementStatus.SelectionChanged += cmbSettlementStatus_SelectionChanged;

        cmbPaymentMethod.SelectionChanged += cmbPaymentMethod_SelectionChanged;
        dpDate.SelectedDateChanged += dpDate_SelectedDateChanged;

        // Runs once by hand because the handlers were not attached while the starting values were
        // set.
        UpdateMixedTaxControls();
        UpdateTaxDisplay();
    }

    public NewEntryWindow(BookEntry entry)
    {
        InitializeComponent();

        Title = "入力内容の編集";
        txtTitle.Text = "入力内容の編集";
        btnRegister.Content = "更新";

        editingEntry = entry;

        cmbType.Items.Add("支出");
        cmbType.Items.Add("収入");

        LoadPaymentMethods();

        // The date and status are set before dpDate_SelectedDateChanged is attached, so the stored
        // settlement date is not overwritten by the entry date.
        dpDate.SelectedDate = entry.Date;
        cmbType.SelectedItem = entry.Type;

        // LoadItems selects the first item, and the next line replaces that with the stored item.
        LoadItems(entry.Type);

        cmbItem.SelectedItem = entry.Item;
        // Written with thousands separators; TryGetAmount strips the commas again before parsing.
        txtAmount.Text = entry.Amount.ToString("#,##0");
        cmbNote.Text = entry.Note;

        if (!string.IsNullOrWhiteSpace(entry.PaymentMethod))
        {
            // With a blank stored method, the first method chosen by LoadPaymentMethods stays
            // selected.
            cmbPaymentMethod.SelectedItem = entry.PaymentMethod;
        }

        dpSettlementDueDate.SelectedDate = entry.SettlementDueDate;
        dpSettlementDate.SelectedDate = entry.SettlementDate;
        SetSettlementStatus(entry.SettlementStatus);

        SetTaxCategory(entry.TaxCategory, entry.TaxRate);

        if (string.IsNullOrWhiteSpace(entry.TaxCategory))
        {
            cmbTaxCategory.SelectedIndex = -1;
        }

        // Only a saved entry (Id above 0) whose category resolved to 混合税率 has its 10% and 8% split
        // reloaded into the two boxes.
        if (entry.Id > 0 && GetTaxCategory() == "混合税率")
        {
            LoadMixedTaxDetails(entry.Id);
        }

        // Attached after the stored payment method is selected, so a cheque, note or card entry
        // loaded as 決済済 is not switched to 未決済 by cmbPaymentMethod_SelectionChanged.
        txtAmount.TextChanged += TaxInput_Changed;
        txtMixed10Amount.TextChanged += TaxInput_Changed;
        txtMixed8Amount.TextChanged += TaxInput_Changed;
        cmbTaxCategory.SelectionChanged += cmbTaxCategory_SelectionChanged;
        cmbSettlementStatus.SelectionChanged += cmbSettlementStatus_SelectionChanged;

        cmbPaymentMethod.SelectionChanged += cmbPaymentMethod_SelectionChanged;
        dpDate.SelectedDateChanged += dpDate_SelectedDateChanged;

        UpdateMixedTaxControls();
        UpdateTaxDisplay();
    }

    /// <summary>
    /// Replaces the item list with the items for the given type and selects the first one. An empty
    /// list leaves no selection, which btnRegister_Click rejects.
    /// </summary>
    private void LoadItems(string type)
    {
        cmbItem.Items.Clear();

        var items = DataService.LoadItems(type);

        foreach (var item in items)
        {
            cmbItem.Items.Add(item);
        }

        if (cmbItem.Items.Count > 0)
        {
            cmbItem.SelectedIndex = 0;
        }
    }

    private void LoadPaymentMethods()
    {
        cmbPaymentMethod.Items.Clear();

        var methods = DataService.LoadPaymentMethods();

        foreach (var method in methods)
        {
            cmbPaymentMethod.Items.Add(method);
        }

        if (cmbPaymentMethod.Items.Count > 0)
        {
            cmbPaymentMethod.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Maps alternate spellings onto the labels used in the combo box, for example 課税8% to 軽減税率 8%
    /// and 不課税 to 対象外. An unrecognised label falls back on the stored rate, 10 or 8. The label is
    /// then matched against each ComboBoxItem's content, and no match leaves nothing selected.
    /// </summary>
    private void SetTaxCategory(string taxCategory, decimal? taxRate)
    {
        if (string.IsNullOrWhiteSpace(taxCategory))
        {
            cmbTaxCategory.SelectedIndex = -1;
            return;
        }

        var normalizedCategory = taxCategory;

        if (taxCategory == "標準税率" ||
            taxCategory == "課税10%" ||
            taxCategory == "標準税率 10%")
        {
            normalizedCategory = "標準税率 10%";
        }
        else if (taxCategory == "軽減税率" ||
                 taxCategory == "課税8%" ||
                 taxCategory == "軽減税率 8%")
        {
            normalizedCategory = "軽減税率 8%";
        }
        else if (taxCategory == "非課税")
        {
            normalizedCategory = "非課税";
        }
        else if (taxCategory == "対象外" ||
                 taxCategory == "不課税" ||
                 taxCategory == "不課税／対象外")
        {
            normalizedCategory = "対象外";
        }
        else if (taxCategory == "混合" ||
                 taxCategory == "混合税率")
        {
            normalizedCategory = "混合税率";
        }
        else if (taxRate == 10m)
        {
            normalizedCategory = "標準税率 10%";
        }
        else if (taxRate == 8m)
        {
            normalizedCategory = "軽減税率 8%";
        }

        foreach (var item in cmbTaxCategory.Items)
        {
            if (item is ComboBoxItem cb &&
                cb.Content?.ToString() == normalizedCategory)
            {
                cmbTaxCategory.SelectedItem = cb;
                return;
            }
        }

        cmbTaxCategory.SelectedIndex = -1;
    }

    /// <summary>
    /// Returns the content text of the selected ComboBoxItem, or "" when nothing is selected.
    /// </summary>
    private string GetTaxCategory()
    {
        if (cmbTaxCategory.SelectedItem is ComboBoxItem cb)
        {
            return cb.Content?.ToString() ?? "";
        }

        return "";
    }

    /// <summary>
    /// Only the two rated labels carry a rate. 非課税, 対象外 and 混合税率 give null.
    /// </summary>
    private decimal? GetTaxRate(string taxCategory)
    {
        if (taxCategory == "標準税率 10%")
        {
            return 10m;
        }

        if (taxCategory == "軽減税率 8%")
        {
            return 8m;
        }

        return null;
    }

    /// <summary>
    /// Removes commas and outer whitespace, then parses with the current culture, so "1,100" gives
    /// 1100. A negative value parses successfully, so callers check the sign themselves.
    /// </summary>
    private bool TryGetAmount(string text, out decimal amount)
    {
        var normalized = text.Replace(",", "").Trim();

        return decimal.TryParse(
            normalized,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture,
            out amount);
    }

    /// <summary>
    /// The amount includes tax, so tax = floor(amount × rate ÷ (100 + rate)) and the rest is the
    /// tax-excluded amount. For example, 1,000 at 8% gives floor(74.07) = 74 tax and 926 excluded.
    /// Any other category gives 0 tax, the full amount as excluded and a null rate.
    /// </summary>
    private void CalculateTax(
        decimal amount,
        string taxCategory,
        out decimal taxExcludedAmount,
        out decimal taxAmount,
        out decimal? taxRate)
    {
        taxRate = GetTaxRate(taxCategory);

        if (taxRate == 10m)
        {
            taxAmount = System.Math.Floor(amount * 10m / 110m);
            taxExcludedAmount = amount - taxAmount;
            return;
        }

        if (taxRate == 8m)
        {
            taxAmount = System.Math.Floor(amount * 8m / 108m);
            taxExcludedAmount = amount - taxAmount;
            return;
        }

        taxAmount = 0m;
        taxExcludedAmount = amount;
        taxRate = null;
    }

    private void UpdateMixedTaxControls()
    {
        var isMixed = GetTaxCategory() == "混合税率";

        txtMixed10Amount.IsEnabled = isMixed;
        txtMixed8Amount.IsEnabled = isMixed;

        // Clearing the split boxes when leaving 混合税率 keeps an old split from coming back if mixed
        // is chosen again.
        if (!isMixed)
        {
            txtMixed10Amount.Clear();
            txtMixed8Amount.Clear();
        }
    }

    /// <summary>
    /// Copies the gross amount of the 10% and 8% detail rows into their boxes. Rows at any other
    /// rate are ignored.
    /// </summary>
    private void LoadMixedTaxDetails(long bookEntryId)
    {
        var details = DataService.LoadBookEntryTaxDetails(bookEntryId);

        foreach (var detail in details)
        {
            if (detail.TaxRate == 10m)
            {
                txtMixed10Amount.Text = detail.GrossAmount.ToString("#,##0");
            }
            else if (detail.TaxRate == 8m)
            {
                txtMixed8Amount.Text = detail.GrossAmount.ToString("#,##0");
            }
        }
    }

    /// <summary>
    /// Shows "-" for both values when the amount is not a positive number or no category is
    /// selected.
    /// </summary>
    private void UpdateTaxDisplay()
    {
        if (!TryGetAmount(txtAmount.Text, out var grossAmount) || grossAmount <= 0)
        {
            txtTaxExcludedAmount.Text = "-";
            txtTaxAmount.Text = "-";
            return;
        }

        var taxCategory = GetTaxCategory();

        if (string.IsNullOrWhiteSpace(taxCategory))
        {
            txtTaxExcludedAmount.Text = "-";
            txtTaxAmount.Text = "-";
            return;
        }

        // In mixed mode the preview is built only from the split boxes, with a blank or unparsable
        // box counted as 0. For example, 1,100 at 10% plus 1,080 at 8% shows tax 100 + 80 = 180
        // and excluded 2,000. Whether the split matches the main amount is checked only at
        // registration.
        if (taxCategory == "混合税率")
        {
            var hasMixed10 = TryGetAmount(txtMixed10Amount.Text, out var mixed10);
            var hasMixed8 = TryGetAmount(txtMixed8Amount.Text, out var mixed8);

            if (!hasMixed10)
            {
                mixed10 = 0m;
            }

            if (!hasMixed8)
            {
                mixed8 = 0m;
            }

            if (mixed10 < 0m || mixed8 < 0m)
            {
                txtTaxExcludedAmount.Text = "-";
                txtTaxAmount.Text = "-";
                return;
            }

            var tax10 = System.Math.Floor(mixed10 * 10m / 110m);
            var tax8 = System.Math.Floor(mixed8 * 8m / 108m);

            var totalTax = tax10 + tax8;
            var taxExcludedAmount = mixed10 + mixed8 - totalTax;

            txtTaxExcludedAmount.Text = $"￥{taxExcludedAmount:N0}";
            txtTaxAmount.Text = $"￥{totalTax:N0}";
            return;
        }

        CalculateTax(
            grossAmount,
            taxCategory,
            out var calculatedTaxExcludedAmount,
            out var calculatedTaxAmount,
            out var _);

        txtTaxExcludedAmount.Text = $"￥{calculatedTaxExcludedAmount:N0}";
        txtTaxAmount.Text = $"￥{calculatedTaxAmount:N0}";
    }

    /// <summary>
    /// Typed with System.EventArgs so the same handler can serve the TextChanged event of all three
    /// amount boxes.
    /// </summary>
    private void TaxInput_Changed(object sender, System.EventArgs e)
    {
        UpdateTaxDisplay();
    }

    private void cmbTaxCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateMixedTaxControls();
        UpdateTaxDisplay();
    }

    /// <summary>
    /// Applies only to expenses. Choosing 小切手, 約束手形 or クレジットカード forces 未決済 with no settlement date;
    /// any other method leaves the status as it is.
    /// </summary>
    private void cmbPaymentMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cmbType.SelectedItem?.ToString() != "支出")
        {
            return;
        }

        var method = cmbPaymentMethod.SelectedItem?.ToString() ?? "";

        if (method == "小切手" ||
            method == "約束手形" ||
            method == "クレジットカード")
        {
            SetSettlementStatus("未決済");
            // Cleared here as well because SelectionChanged does not fire when the status was
            // already 未決済.
            dpSettlementDate.SelectedDate = null;
        }
    }

    /// <summary>
    /// A blank status counts as 決済済. An unknown status falls back to index 1, which is also 決済済.
    /// </summary>
    private void SetSettlementStatus(string settlementStatus)
    {
        var normalizedStatus = string.IsNullOrWhiteSpace(settlementStatus)
            ? "決済済"
            : settlementStatus;

        foreach (var item in cmbSettlementStatus.Items)
        {
            if (item is ComboBoxItem cb &&
                cb.Content?.ToString() == normalizedStatus)
            {
                cmbSettlementStatus.SelectedItem = cb;
                return;
            }
        }

        cmbSettlementStatus.SelectedIndex = 1; // 決済済
    }

    private string GetSettlementStatus()
    {
        if (cmbSettlementStatus.SelectedItem is ComboBoxItem cb)
        {
            return cb.Content?.ToString() ?? "";
        }

        return "";
    }

    /// <summary>
    /// For 決済済, an empty settlement date is filled from the entry date and a date the user picked
    /// is kept. Any other status clears it.
    /// </summary>
    private void cmbSettlementStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GetSettlementStatus() == "決済済")
        {
            if (!dpSettlementDate.SelectedDate.HasValue)
            {
                dpSettlementDate.SelectedDate = dpDate.SelectedDate;
            }
        }
        else
        {
            dpSettlementDate.SelectedDate = null;
        }
    }

    /// <summary>
    /// While the entry is 決済済, changing the entry date moves the settlement date with it, even if
    /// the user had set a different settlement date.
    /// </summary>
    private void dpDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GetSettlementStatus() == "決済済")
        {
            dpSettlementDate.SelectedDate = dpDate.SelectedDate;
        }
    }

    /// <summary>
    /// Reloads the item list for the newly chosen type, which selects that type's first item.
    /// </summary>
    private void cmbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cmbType.SelectedItem == null)
        {
            return;
        }

        var type = cmbType.SelectedItem.ToString()!;

        LoadItems(type);
    }

    /// <summary>
    /// Each failed check shows its message and returns before anything is saved.
    /// </summary>
    private void btnRegister_Click(object sender, RoutedEventArgs e)
    {
        if (!dpDate.SelectedDate.HasValue)
        {
            MessageBox.Show("日付を選択してください。");
            return;
        }

        if (cmbType.SelectedItem == null)
        {
            MessageBox.Show("収支区分を選択してください。");
            return;
        }

        if (cmbItem.SelectedItem == null)
        {
            MessageBox.Show("項目を選択してください。");
            return;
        }

        if (!TryGetAmount(txtAmount.Text, out var grossAmount) || grossAmount <= 0)
        {
            MessageBox.Show("金額を正しく入力してください。");
            txtAmount.Focus();
            return;
        }

        var taxCategory = GetTaxCategory();

        if (string.IsNullOrWhiteSpace(taxCategory))
        {
            MessageBox.Show("税区分を選択してください。");
            return;
        }

        var bookEntryTaxDetails = new List<BookEntryTaxDetail>();

        decimal taxExcludedAmount;
        decimal taxAmount;
        decimal? taxRate;

        // Blank split boxes count as 0, and both cannot be 0. The two parts must add up exactly to
        // the gross amount; for example, 2,180 may be split as 1,100 + 1,080.
        if (taxCategory == "混合税率")
        {
            var hasMixed10 = TryGetAmount(txtMixed10Amount.Text, out var mixed10);
            var hasMixed8 = TryGetAmount(txtMixed8Amount.Text, out var mixed8);

            if (!hasMixed10)
            {
                mixed10 = 0m;
            }

            if (!hasMixed8)
            {
                mixed8 = 0m;
            }

            if (mixed10 < 0m || mixed8 < 0m)
            {
                MessageBox.Show("10%対象額・8%対象額を正しく入力してください。");
                return;
            }

            if (mixed10 == 0m && mixed8 == 0m)
            {
                MessageBox.Show("10%対象額または8%対象額を入力してください。");
                return;
            }

            if (mixed10 + mixed8 != grossAmount)
            {
                MessageBox.Show("10%対象額と8%対象額の合計が、金額（税込）と一致していません。");
                return;
            }

            // Each rate is rounded down on its own, so the total tax can differ from rounding the
            // combined amount once.
            var tax10 = System.Math.Floor(mixed10 * 10m / 110m);
            var tax8 = System.Math.Floor(mixed8 * 8m / 108m);
            var excluded10 = mixed10 - tax10;
            var excluded8 = mixed8 - tax8;

            taxAmount = tax10 + tax8;
            taxExcludedAmount = excluded10 + excluded8;
            // A mixed entry has no single rate. The per-rate figures live only in the detail rows.
            taxRate = null;

            // A row is added only for a rate with a positive amount. The 8% row gets LineNo 2 when
            // a 10% row exists, and 1 otherwise.
            if (mixed10 > 0m)
            {
                bookEntryTaxDetails.Add(new BookEntryTaxDetail
                {
                    LineNo = 1,
                    TaxCategory = "標準税率 10%",
                    TaxRate = 10m,
                    GrossAmount = mixed10,
                    TaxExcludedAmount = excluded10,
                    TaxAmount = tax10
                });
            }

            if (mixed8 > 0m)
            {
                bookEntryTaxDetails.Add(new BookEntryTaxDetail
                {
                    LineNo = bookEntryTaxDetails.Count + 1,
                    TaxCategory = "軽減税率 8%",
                    TaxRate = 8m,
                    GrossAmount = mixed8,
                    TaxExcludedAmount = excluded8,
                    TaxAmount = tax8
                });
            }
        }
        else
        {
            // A single category produces one detail row mirroring the entry. For 非課税 and 対象外 it
            // has 0 tax and a null rate.
            CalculateTax(
                grossAmount,
                taxCategory,
                out taxExcludedAmount,
                out taxAmount,
                out taxRate);

            bookEntryTaxDetails.Add(new BookEntryTaxDetail
            {
                LineNo = 1,
                TaxCategory = taxCategory,
                TaxRate = taxRate,
                GrossAmount = grossAmount,
                TaxExcludedAmount = taxExcludedAmount,
                TaxAmount = taxAmount
            });
        }

        if (cmbPaymentMethod.SelectedItem == null)
        {
            MessageBox.Show("支払・入金方法を選択してください。");
            return;
        }

        var settlementStatus = GetSettlementStatus();

        if (string.IsNullOrWhiteSpace(settlementStatus))
        {
            MessageBox.Show("決済状態を選択してください。");
            return;
        }

        // 未決済 needs a due date and 決済済 needs an actual settlement date. 決済不能 needs neither.
        if (settlementStatus == "未決済")
        {
            if (!dpSettlementDueDate.SelectedDate.HasValue)
            {
                MessageBox.Show("未決済の場合は決済予定日を入力してください。");
                return;
            }
        }

        if (settlementStatus == "決済済")
        {
            if (!dpSettlementDate.SelectedDate.HasValue)
            {
                MessageBox.Show("決済済の場合は実決済日を入力してください。");
                return;
            }
        }

        var entry = new BookEntry
        {
            Date = dpDate.SelectedDate.Value,
            Type = cmbType.SelectedItem.ToString()!,
            Item = cmbItem.SelectedItem.ToString()!,
            Amount = grossAmount,
            TaxExcludedAmount = taxExcludedAmount,
            TaxAmount = taxAmount,
            TaxCategory = taxCategory,
            TaxRate = taxRate,
            PaymentMethod = cmbPaymentMethod.SelectedItem.ToString()!,
            SettlementDueDate = dpSettlementDueDate.SelectedDate,
            SettlementDate = dpSettlementDate.SelectedDate,
            SettlementStatus = settlementStatus,
            Note = cmbNote.Text
        };

        // The detail rows are saved under entry.Id as it stands after AddEntry or UpdateEntry
        // returns.
        if (editingEntry == null)
        {
            DataService.AddEntry(entry);
            DataService.SaveBookEntryTaxDetails(entry.Id, bookEntryTaxDetails);
            MessageBox.Show("登録しました。");
        }
        else
        {
            // Keeps the original Id so the update and the replaced detail rows point to the edited
            // record.
            entry.Id = editingEntry.Id;
            DataService.UpdateEntry(entry);
            DataService.SaveBookEntryTaxDetails(entry.Id, bookEntryTaxDetails);
            MessageBox.Show("更新しました。");
            // The cleared form below is a new entry, so the next save adds it.
            editingEntry = null;
        }

        // Only the per-entry values are reset. The date, type, item and payment method stay for
        // the next entry.
        txtAmount.Clear();
        txtMixed10Amount.Clear();
        txtMixed8Amount.Clear();
        cmbNote.Text = "";

        cmbTaxCategory.SelectedIndex = 0;

        dpSettlementDueDate.SelectedDate = null;
        cmbSettlementStatus.SelectedIndex = 1;
        dpSettlementDate.SelectedDate = dpDate.SelectedDate;

        // Called directly because SelectionChanged does not fire when the category or status index
        // was already the value set above.
        UpdateMixedTaxControls();
        UpdateTaxDisplay();

        txtAmount.Focus();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
