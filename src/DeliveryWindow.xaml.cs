/*
 * Runs one window for creating, editing and printing a delivery note: it collects a customer,
 * header fields and line items, keeps running totals, saves through DataService and builds a
 * FlowDocument for the printer. The line items live in detailRows, the single list behind the
 * grid, the totals, the saved details and the printed table. editingDocumentId decides whether
 * Save creates a new record or updates an existing one, and editingDetailRow decides whether the
 * add button appends a line or replaces the one picked in the grid. The tax is rounded per line
 * and then summed, and UpdateTotals, Save_Click and CreateDeliveryPrintDocument each repeat that
 * formula, so a change to one must be made in all three.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelviVex
{
    public partial class DeliveryWindow : Window
    {
        /// <summary>
        /// The one list of line items. The grid binds to it directly, so every Add, Remove and
        /// indexed replace shows up on screen without further work. UpdateTotals, Save_Click and
        /// CreateDeliveryPrintDocument all read their lines from here.
        /// </summary>
        private readonly ObservableCollection<DeliveryDetailRow> detailRows =
            new ObservableCollection<DeliveryDetailRow>();

        /// <summary>
        /// Null while the note has never been stored, in which case Save_Click creates a new
        /// record. LoadDelivery sets it for an existing note, and a successful first save sets it
        /// to the returned id, so later saves go to UpdateDelivery.
        /// </summary>
        private long? editingDocumentId;
        /// <summary>
        /// The grid row whose values are loaded into the input boxes. While it is non-null,
        /// AddDetail_Click replaces that row instead of appending one, and the button reads 明細更新.
        /// It is cleared after an update and when that row is deleted.
        /// </summary>
        private DeliveryDetailRow editingDetailRow;

        /// <summary>
        /// Prepares a blank note dated today. The document-id constructor chains here first and
        /// then overwrites these defaults.
        /// </summary>
        public DeliveryWindow()
        {
            // Must come first, because the named controls used below are only created by
            // InitializeComponent.
            InitializeComponent();

            IssueDatePicker.SelectedDate = DateTime.Today;

            // The combo boxes hold the objects returned by DataService. Later lookups match items
            // by Id, so a saved customer or product that is not in these lists cannot be selected
            // again.
            CustomerComboBox.ItemsSource = DataService.LoadCustomers();
            ProductComboBox.ItemsSource = DataService.LoadProducts();
            // Binding the ObservableCollection itself, rather than a copy, is what keeps the grid
            // in step with every change made to detailRows.
            DetailDataGrid.ItemsSource = detailRows;

            // The number is taken for today. After a new save, the form keeps the saved number.
            DocumentNumberTextBox.Text =
                DataService.GetNextDeliveryNumber(DateTime.Today);

            // With no lines yet this shows 0 円 in all three total fields.
            UpdateTotals();
        }

        /// <summary>
        /// Opens an existing note. The chained constructor has already filled the combo boxes and
        /// put a fresh number in the box, and LoadDelivery then replaces that number with the
        /// stored one.
        /// </summary>
        public DeliveryWindow(long documentId) : this()
        {
            LoadDelivery(documentId);
        }

        /// <summary>
        /// Copies a stored note into the form. The subject is written before the customer is
        /// selected, so CustomerComboBox_SelectionChanged only proposes a subject when the stored
        /// one is blank. Each stored detail becomes a DeliveryDetailRow, and the totals are then
        /// recalculated from the rows rather than taken from the stored header.
        /// </summary>
        private void LoadDelivery(long documentId)
        {
            SalesDocument document =
                DataService.LoadDelivery(documentId);

            // A note that DataService cannot find leaves the window blank. It is then shut down
            // instead of being edited.
            if (document == null)
            {
                MessageBox.Show(
                    "納品書が見つかりません。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // This runs inside the constructor, before the window is shown. Closing is
                // therefore put off to the Loaded event, so the caller can still show the window
                // normally and it closes itself straight after.
                Loaded += (sender, e) => Close();
                return;
            }

            // From here on Save_Click takes the update path for this id.
            editingDocumentId = document.Id;

            DocumentNumberTextBox.Text =
                document.DocumentNumber;

            IssueDatePicker.SelectedDate =
                document.IssueDate;

            SubjectTextBox.Text =
                document.Subject;

            PersonInChargeTextBox.Text =
                document.PersonInCharge;

            NoteTextBox.Text =
                document.Notes;

            // The customer is restored only when the stored id matches an item in the combo box.
            // If no item matches, nothing is selected and Save or Print will ask for a customer.
            if (document.CustomerId.HasValue)
            {
                var selectedCustomer =
                    CustomerComboBox.Items
                        .OfType<Customer>()
                        .FirstOrDefault(x => x.Id == document.CustomerId.Value);

                if (selectedCustomer != null)
                {
                    CustomerComboBox.SelectedItem =
                        selectedCustomer;
                }
            }

            // Makes sure the grid holds only this note's lines.
            detailRows.Clear();

            foreach (SalesDocumentDetail detail in document.Details)
            {
                // A detail without a product id gets ProductId 0. When such a row is selected,
                // DetailDataGrid_SelectionChanged finds no product with that id and clears the
                // product box, so updating the row means choosing a product first.
                detailRows.Add(new DeliveryDetailRow
                {
                    ProductId =
                        detail.ProductId ?? 0,

                    Description =
                        detail.Description,

                    Quantity =
                        detail.Quantity,

                    Unit =
                        detail.Unit,

                    UnitPrice =
                        detail.UnitPrice,

                    TaxRate =
                        detail.TaxRate,

                    Amount =
                        detail.Amount
                });
            }

            UpdateTotals();
        }

        /// <summary>
        /// Opens the customer settings dialog modally. After it closes, the list is reloaded so
        /// newly added customers appear.
        /// </summary>
        private void NewCustomer_Click(
            object sender,
            RoutedEventArgs e)
        {
            CustomerSettingsWindow window =
                new CustomerSettingsWindow();

            window.Owner = this;
            window.ShowDialog();

            // Replacing ItemsSource drops the current selection in WPF if the selected object is
            // not in the new list, so the customer may need to be picked again.
            CustomerComboBox.ItemsSource =
                DataService.LoadCustomers();
        }

        /// <summary>
        /// Proposes a subject from the chosen customer. It also fires when LoadDelivery selects the
        /// stored customer, but by then the subject box is already filled unless the stored subject
        /// was blank.
        /// </summary>
        private void CustomerComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            Customer customer =
                CustomerComboBox.SelectedItem as Customer;

            if (customer == null)
            {
                return;
            }

            // 件名が空の場合のみ自動設定
            if (string.IsNullOrWhiteSpace(SubjectTextBox.Text))
            {
                // For example, a customer named 株式会社A gives the subject 株式会社A 納品. A subject the
                // user has typed is never overwritten.
                SubjectTextBox.Text =
                    customer.CompanyName + " 納品";
            }
        }

        /// <summary>
        /// The product version of NewCustomer_Click: edit products in a modal dialog, then reload
        /// the list so new items can be chosen.
        /// </summary>
        private void NewProduct_Click(
            object sender,
            RoutedEventArgs e)
        {
            ProductSettingsWindow window =
                new ProductSettingsWindow();

            window.Owner = this;
            window.ShowDialog();

            // As with customers, the selected product can be dropped if its object is not in the
            // reloaded list.
            ProductComboBox.ItemsSource =
                DataService.LoadProducts();
        }

        /// <summary>
        /// Fills unit, price and tax rate with the product's defaults and leaves the quantity
        /// alone. Clearing the selection (null) returns early, which is why the reset at the end of
        /// AddDetail_Click keeps its own values.
        /// </summary>
        private void ProductComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            Product product =
                ProductComboBox.SelectedItem as Product;

            if (product == null)
            {
                return;
            }

            // These boxes stay editable, so a line can use a different unit, price or rate than
            // the product master without changing the master.
            UnitTextBox.Text =
                product.Unit;

            // The product price is shown with up to two decimals, as a grid row's price is (see
            // DetailDataGrid_SelectionChanged).
            UnitPriceTextBox.Text =
                product.UnitPrice.ToString("0.##");

            // A rate of 10 shows as 10 and 8.5 as 8.5. The value is a percent that UpdateTotals
            // later divides by 100.
            TaxRateTextBox.Text =
                product.TaxRate.ToString("0.##");
        }

        /// <summary>
        /// Loads the selected row into the input boxes and puts the form in update mode. The order
        /// matters: setting ProductComboBox.SelectedItem first lets
        /// ProductComboBox_SelectionChanged write the product's defaults, and the lines after it
        /// overwrite those with the row's own unit, price and rate.
        /// </summary>
        private void DetailDataGrid_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            var selectedRow =
                DetailDataGrid.SelectedItem as DeliveryDetailRow;

            if (selectedRow == null)
            {
                return;
            }

            // From now on AddDetail_Click replaces this row object, found by its index in
            // detailRows.
            editingDetailRow = selectedRow;

            // Matched by Id, not by name. The row's stored Description is not used to find the
            // product.
            var product =
                ProductComboBox.Items
                    .OfType<Product>()
                    .FirstOrDefault(x => x.Id == selectedRow.ProductId);

            if (product != null)
            {
                ProductComboBox.SelectedItem = product;
            }
            else
            {
                ProductComboBox.SelectedItem = null;
            }

            // Uses the same 0.## format as the price. A quantity of 2.345 shows as 2.35, so
            // updating the row without retyping saves the rounded value.
            QuantityTextBox.Text =
                selectedRow.Quantity.ToString("0.##");

            UnitTextBox.Text =
                selectedRow.Unit;

            UnitPriceTextBox.Text =
                selectedRow.UnitPrice.ToString("0.##");

            TaxRateTextBox.Text =
                selectedRow.TaxRate.ToString("0.##");

            // The label tells the user that the same button now updates instead of appending.
            AddDetailButton.Content =
                "明細更新";
        }

        /// <summary>
        /// Checks the inputs, works out the line amount, and then either replaces the row in edit
        /// or appends a new one. On any invalid input it shows a message and returns with the form
        /// and the list unchanged. On success it recalculates the totals and resets the inputs for
        /// the next line.
        /// </summary>
        private void AddDetail_Click(
            object sender,
            RoutedEventArgs e)
        {
            Product product =
                ProductComboBox.SelectedItem as Product;

            if (product == null)
            {
                MessageBox.Show(
                    "品目を選択してください.",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            decimal quantity;

            // decimal.TryParse follows the current culture and, with its default number style,
            // accepts group separators, so 1,000 becomes 1000.
            if (!decimal.TryParse(
                    QuantityTextBox.Text,
                    out quantity))
            {
                MessageBox.Show(
                    "数量を正しく入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Only the quantity gets a range check. Price and rate pass if they parse, and zero is
            // accepted for both.
            if (quantity <= 0)
            {
                MessageBox.Show(
                    "数量は0より大きい値を入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            decimal unitPrice;

            if (!decimal.TryParse(
                    UnitPriceTextBox.Text,
                    out unitPrice))
            {
                MessageBox.Show(
                    "単価を正しく入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            decimal taxRate;

            if (!decimal.TryParse(
                    TaxRateTextBox.Text,
                    out taxRate))
            {
                MessageBox.Show(
                    "税率を正しく入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The line amount is rounded to whole yen with halves rounded up. For example, 3 ×
            // 333.5 = 1000.5 gives 1001, and 2.5 × 99 = 247.5 gives 248. This rounded amount is
            // what the totals, the save and the printout all use.
            decimal amount =
                Math.Round(
                    quantity * unitPrice,
                    0,
                    MidpointRounding.AwayFromZero);

            // 編集モードのときは既存行を更新する
            if (editingDetailRow != null)
            {
                // The row is found by reference. If it is no longer in the list, the index is -1,
                // nothing is written, and update mode still ends below.
                int index = detailRows.IndexOf(editingDetailRow);

                if (index >= 0)
                {
                    // The Description always comes from the product's name, so updating a row also
                    // renames it to the product chosen now.
                    var updatedRow = new DeliveryDetailRow
                    {
                        ProductId =
                            product.Id,

                        Description =
                            product.ProductName,

                        Quantity =
                            quantity,

                        Unit =
                            UnitTextBox.Text.Trim(),

                        UnitPrice =
                            unitPrice,

                        TaxRate =
                            taxRate,

                        Amount =
                            amount
                    };

                    // Putting a new object at the same index makes the ObservableCollection raise
                    // a replace change, so the grid redraws the line in place and keeps its
                    // position.
                    detailRows[index] =
                        updatedRow;
                }

                // Leaves update mode. The next press of the button appends again.
                editingDetailRow = null;

                // Clearing the grid selection fires DetailDataGrid_SelectionChanged with null,
                // which returns early, so the boxes are not reloaded.
                DetailDataGrid.SelectedItem =
                    null;

                AddDetailButton.Content =
                    "明細追加";
            }
            else
            {
                // Append mode. Nothing stops the same product from being added more than once, and
                // each press makes its own line.
                var row = new DeliveryDetailRow
                {
                    ProductId =
                        product.Id,

                    Description =
                        product.ProductName,

                    Quantity =
                        quantity,

                    Unit =
                        UnitTextBox.Text.Trim(),

                    UnitPrice =
                        unitPrice,

                    TaxRate =
                        taxRate,

                    Amount =
                        amount
                };

                detailRows.Add(row);
            }

            // Totals are refreshed before the boxes are cleared. Clearing the product first fires
            // ProductComboBox_SelectionChanged with null, which returns early, so the default
            // values written next (quantity 1, empty unit and price, rate 10) stay in place.
            UpdateTotals();

            // 入力欄クリア
            ProductComboBox.SelectedItem =
                null;

            // The next line starts from a quantity of 1 and a rate of 10. The rate is in percent,
            // matching the division by 100 in UpdateTotals.
            QuantityTextBox.Text =
                "1";

            UnitTextBox.Text =
                "";

            UnitPriceTextBox.Text =
                "";

            TaxRateTextBox.Text =
                "10";
        }

        /// <summary>
        /// Removes the selected grid row. The input boxes are not cleared, so values loaded from
        /// that row stay there as plain input for a new line.
        /// </summary>
        private void DeleteDetail_Click(
            object sender,
            RoutedEventArgs e)
        {
            DeliveryDetailRow selectedRow =
                DetailDataGrid.SelectedItem as DeliveryDetailRow;

            if (selectedRow == null)
            {
                MessageBox.Show(
                    "削除する明細を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Removal raises a change on the bound collection, and the grid drops the line by
            // itself.
            detailRows.Remove(selectedRow);

            // Selecting a row always makes it the editing row, so deleting it must leave update
            // mode. Otherwise the next button press would look for a row that is gone.
            if (editingDetailRow == selectedRow)
            {
                editingDetailRow = null;

                AddDetailButton.Content =
                    "明細追加";
            }

            // Clears the selection so no stale row is highlighted. The null selection handler
            // returns without changing the form.
            DetailDataGrid.SelectedItem =
                null;

            UpdateTotals();
        }

        /// <summary>
        /// Works out the subtotal, tax and total from detailRows and shows them with digit
        /// grouping. The tax is rounded per line with halves up and then summed. For example, a
        /// line of 1001 at 10% gives 100.1, which rounds to 100, and a line of 248 at 8% gives
        /// 19.84, which rounds to 20. That makes a subtotal of 1,249 円, tax of 120 円 and a total of
        /// 1,369 円.
        /// </summary>
        private void UpdateTotals()
        {
            decimal subtotal =
                detailRows.Sum(x => x.Amount);

            // Summing rounded line taxes can differ by a yen or so from rounding the tax on the
            // whole subtotal. The same per-line formula is repeated in Save_Click and
            // CreateDeliveryPrintDocument.
            decimal taxAmount =
                detailRows.Sum(x =>
                    Math.Round(
                        x.Amount * x.TaxRate / 100,
                        0,
                        MidpointRounding.AwayFromZero));

            decimal total =
                subtotal + taxAmount;

            // N0 shows whole yen with the culture's group separator, for example 1,369 円.
            SubtotalTextBlock.Text =
                subtotal.ToString("N0") + " 円";

            TaxTextBlock.Text =
                taxAmount.ToString("N0") + " 円";

            TotalTextBlock.Text =
                total.ToString("N0") + " 円";
        }

        /// <summary>
        /// Validates the form, builds a SalesDocument holding copies of the customer and issuer
        /// details as they are now, and passes it to DataService. The checks run in this order:
        /// customer, issue date, at least one line, document number, company settings. The first
        /// one that fails stops the save with a message. Success and failure are both reported in a
        /// message box.
        /// </summary>
        private void Save_Click(
            object sender,
            RoutedEventArgs e)
        {
            Customer customer =
                CustomerComboBox.SelectedItem as Customer;

            if (customer == null)
            {
                MessageBox.Show(
                    "取引先を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (!IssueDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "発行日を入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // An empty note is never saved, although it can be opened and edited.
            if (detailRows.Count == 0)
            {
                MessageBox.Show(
                    "納品明細を1件以上追加してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (string.IsNullOrWhiteSpace(
                    DocumentNumberTextBox.Text))
            {
                MessageBox.Show(
                    "納品番号がありません。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The issuer details are reloaded on every save, so a changed company profile goes
            // into the next save. Without company settings nothing is saved.
            CompanySettings company =
                DataService.LoadCompanySettings();

            if (company == null)
            {
                MessageBox.Show(
                    "自社情報が登録されていません。\n" +
                    "先に自社情報を登録してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Recalculated with the same formula as UpdateTotals, so the stored totals match what
            // the window shows.
            decimal subtotalAmount =
                detailRows.Sum(x => x.Amount);

            decimal taxAmount =
                detailRows.Sum(x =>
                    Math.Round(
                        x.Amount * x.TaxRate / 100,
                        0,
                        MidpointRounding.AwayFromZero));

            decimal totalAmount =
                subtotalAmount + taxAmount;

            // Id 0 marks a new record. Customer and issuer fields are copied as text, with null
            // turned into an empty string, so the stored note keeps the names, addresses and bank
            // details as they were at save time. Status is always written as Saved.
            SalesDocument document =
                new SalesDocument
                {
                    Id =
                        editingDocumentId ?? 0,

                    DocumentNumber =
                        DocumentNumberTextBox.Text.Trim(),

                    CustomerId =
                        customer.Id,

                    IssueDate =
                        IssueDatePicker.SelectedDate.Value,

                    Subject =
                        SubjectTextBox.Text.Trim(),

                    PersonInCharge =
                        PersonInChargeTextBox.Text.Trim(),

                    Notes =
                        NoteTextBox.Text.Trim(),

                    PaymentTerms =
                        customer.PaymentTerms ?? "",

                    Subtotal =
                        subtotalAmount,

                    TaxAmount =
                        taxAmount,

                    TotalAmount =
                        totalAmount,

                    Status =
                        "Saved",

                    CustomerCompanyName =
                        customer.CompanyName ?? "",

                    CustomerDepartmentName =
                        customer.DepartmentName ?? "",

                    CustomerContactName =
                        customer.ContactName ?? "",

                    CustomerHonorific =
                        customer.Honorific ?? "",

                    CustomerPostalCode =
                        customer.PostalCode ?? "",

                    CustomerAddress =
                        customer.Address ?? "",

                    CustomerPhone =
                        customer.Phone ?? "",

                    CustomerFax =
                        customer.Fax ?? "",

                    CustomerEmail =
                        customer.Email ?? "",

                    IssuerCompanyName =
                        company.CompanyName ?? "",

                    IssuerPostalCode =
                        company.PostalCode ?? "",

                    IssuerAddress =
                        company.Address ?? "",

                    IssuerPhone =
                        company.Phone ?? "",

                    IssuerFax =
                        company.Fax ?? "",

                    IssuerEmail =
                        company.Email ?? "",

                    IssuerInvoiceRegistrationNumber =
                        company.InvoiceRegistrationNumber ?? "",

                    IssuerBankName =
                        company.BankName ?? "",

                    IssuerBankBranchName =
                        company.BankBranchName ?? "",

                    IssuerBankAccountType =
                        company.BankAccountType ?? "",

                    IssuerBankAccountNumber =
                        company.BankAccountNumber ?? "",

                    IssuerBankAccountHolder =
                        company.BankAccountHolder ?? ""
                };

            // Each grid row becomes a SalesDocumentDetail in display order, with an empty note.
            // The rows' rounded amounts are stored as they are, not recalculated.
            foreach (DeliveryDetailRow row in detailRows)
            {
                document.Details.Add(
                    new SalesDocumentDetail
                    {
                        ProductId =
                            row.ProductId,

                        Description =
                            row.Description,

                        Quantity =
                            row.Quantity,

                        Unit =
                            row.Unit,

                        UnitPrice =
                            row.UnitPrice,

                        TaxRate =
                            row.TaxRate,

                        Amount =
                            row.Amount,

                        Note =
                            ""
                    });
            }

            try
            {
                // =============================
                // 更新モード
                // =============================
                if (editingDocumentId.HasValue)
                {
                    // The update path is taken when the note was loaded or has already been saved
                    // once from this window.
                    DataService.UpdateDelivery(document);

                    MessageBox.Show(
                        "納品書を更新しました。\n\n" +
                        "納品番号：" + document.DocumentNumber,
                        "更新完了",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                // =============================
                // 新規保存
                // =============================
                else
                {
                    // Keeping the returned id means that pressing Save again updates this record
                    // instead of creating a second one. If SaveDelivery throws, the id stays null
                    // and the form stays in new mode.
                    editingDocumentId = DataService.SaveDelivery(document);

                    MessageBox.Show(
                        "納品書を保存しました。\n\n" +
                        "納品番号：" + document.DocumentNumber,
                        "保存完了",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any exception from saving is shown with its message, and the window stays open
                // with its data untouched, so the user can try again.
                MessageBox.Show(
                    "納品書の保存中にエラーが発生しました。\n\n" +
                    ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prints what the form shows now, whether saved or not. It repeats Save_Click's checks for
        /// customer, date, lines and company settings but does not require a document number. The
        /// document is built before the print dialog opens, and if the user cancels, nothing is
        /// printed.
        /// </summary>
        private void Print_Click(
            object sender,
            RoutedEventArgs e)
        {
            Customer customer =
                CustomerComboBox.SelectedItem as Customer;

            if (customer == null)
            {
                MessageBox.Show(
                    "取引先を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (!IssueDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "発行日を入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (detailRows.Count == 0)
            {
                MessageBox.Show(
                    "納品明細を1件以上追加してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Loaded fresh here as well, so the printout uses the company profile as it is at
            // print time.
            CompanySettings company =
                DataService.LoadCompanySettings();

            if (company == null)
            {
                MessageBox.Show(
                    "自社情報が登録されていません。\n" +
                    "先に自社情報を登録してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            try
            {
                // Building the document inside the try means that failures while making the
                // layout, such as an unreadable logo file, end up in the error message below.
                FlowDocument flowDocument =
                    CreateDeliveryPrintDocument(
                        customer,
                        company);

                // The WPF PrintDialog from System.Windows.Controls, written out in full to avoid
                // confusion with other PrintDialog types.
                var printDialog = new System.Windows.Controls.PrintDialog();

                bool? result =
                    printDialog.ShowDialog();

                // A null or false result means the user cancelled, and nothing is printed.
                if (result != true)
                {
                    return;
                }

                // The page size follows the printer and paper chosen in the dialog, so the layout
                // fills the printable area.
                flowDocument.PageWidth =
                    printDialog.PrintableAreaWidth;

                flowDocument.PageHeight =
                    printDialog.PrintableAreaHeight;

                flowDocument.PagePadding =
                    new Thickness(45.0);

                // Without an infinite column width, a FlowDocument splits wide pages into several
                // text columns. This keeps the whole page as a single column.
                flowDocument.ColumnWidth =
                    double.PositiveInfinity;

                IDocumentPaginatorSource idocument =
                    flowDocument;

                // The second argument is the print job's name as shown in the print queue, for
                // example 納品書 followed by the number in the box.
                printDialog.PrintDocument(
                    idocument.DocumentPaginator,
                    "納品書 " + DocumentNumberTextBox.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "印刷処理中にエラーが発生しました。\n\n" +
                    ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the printed delivery note from the form fields and the two given records. From
        /// top to bottom: the title, a two-column header (the customer on the left; the number,
        /// date and issuer block on the right), the optional subject, the tax-included total, the
        /// line table, the totals table and the optional notes. It reads
        /// IssueDatePicker.SelectedDate.Value without checking it, so callers must make sure a date
        /// is set first, as Print_Click does.
        /// </summary>
        private FlowDocument CreateDeliveryPrintDocument(
            Customer customer,
            CompanySettings company)
        {
            var doc = new FlowDocument();

            // Sets the base font for every block that does not set its own size or weight.
            doc.FontFamily =
                new FontFamily("Yu Gothic UI");

            doc.FontSize =
                11.0;

            doc.PagePadding =
                new Thickness(45.0);

            doc.ColumnWidth =
                double.PositiveInfinity;

            var titleParagraph =
                new Paragraph(
                    new Run("納 品 書"));

            titleParagraph.FontSize =
                24.0;

            titleParagraph.FontWeight =
                FontWeights.Bold;

            titleParagraph.TextAlignment =
                TextAlignment.Center;

            titleParagraph.Margin =
                new Thickness(
                    0,
                    0,
                    0,
                    25);

            doc.Blocks.Add(titleParagraph);

            var headerTable =
                new Table();

            headerTable.CellSpacing = 0;

            // The star widths 1.24 and 0.76 split the header width 62% to the customer block and
            // 38% to the issuer block.
            headerTable.Columns.Add(
                new TableColumn
                {
                    Width =
                    new GridLength(
                        1.24,
                        GridUnitType.Star)
                });

            headerTable.Columns.Add(
                new TableColumn
                {
                    Width =
                    new GridLength(
                        0.76,
                        GridUnitType.Star)
                });

            var headerGroup =
                new TableRowGroup();

            TableRow headerRow =
                new TableRow();

            var customerCompanyName =
                customer.CompanyName
                ?? "";

            var customerDepartment =
                customer.DepartmentName
                ?? "";

            var customerContact =
                customer.ContactName
                ?? "";

            var customerHonorific =
                customer.Honorific
                ?? "";

            // The customer block is built line by line: the company, then the department if it is
            // not blank, then the contact person if not blank.
            var deliveryCustomerText =
                customerCompanyName;

            if (!string.IsNullOrWhiteSpace(customerDepartment))
            {
                deliveryCustomerText += "\n" + customerDepartment;
            }

            // The honorific falls back to 様. For example, contact 山田 with a blank honorific prints
            // 山田 様, and with 殿 it prints 山田 殿. With no contact, no honorific is printed at all.
            if (!string.IsNullOrWhiteSpace(customerContact))
            {
                deliveryCustomerText +=
                    "\n" +
                    customerContact +
                    (string.IsNullOrWhiteSpace(customerHonorific)
                        ? " 様"
                        : " " + customerHonorific);
            }

            var customerHeader =
                new Paragraph(
                    new Run(deliveryCustomerText));

            customerHeader.FontSize = 14;
            customerHeader.FontWeight = FontWeights.Bold;

            // The right padding of 20 keeps the customer text clear of the issuer column.
            var customerCell =
                new TableCell(customerHeader);

            customerCell.Padding =
                new Thickness(
                    0,
                    0,
                    20,
                    10);

            // The number and issue date are printed right-aligned above the issuer details, with
            // the date as yyyy/MM/dd.
            var deliveryInfoParagraph =
                new Paragraph();

            deliveryInfoParagraph.TextAlignment =
                TextAlignment.Right;

            // The number is read from the text box, so it is printed as it now appears, even if
            // that differs from what was last saved.
            deliveryInfoParagraph.Inlines.Add(
                new Run(
                    "納品番号：" + DocumentNumberTextBox.Text.Trim() +
                    "\n" +
                    "発行日：" + IssueDatePicker.SelectedDate.Value.ToString("yyyy/MM/dd")));

            // The issuer block is a one-column nested table. Each detail that is present gets its
            // own row, and blank details are left out without leaving an empty row.
            var rightTable =
                new Table();

            rightTable.CellSpacing = 0;
            rightTable.Margin = new Thickness(0, 12, 0, 0);

            rightTable.Columns.Add(
                new TableColumn
                {
                    Width =
                    new GridLength(
                        1.0,
                        GridUnitType.Star)
                });

            var rightGroup =
                new TableRowGroup();

            // A logo is optional. With no logo file, the company name becomes the first row.
            var logoFilePath = GetCompanyLogoPath();

            if (!string.IsNullOrWhiteSpace(logoFilePath))
            {
                // A file that exists but cannot be decoded throws here, and Print_Click reports
                // the error.
                var logoImage = LoadPrintBitmapImage(logoFilePath);

                // The image is held to a 150 × 55 box and keeps its aspect ratio with Uniform
                // stretch, so a wide logo is scaled to 150 wide.
                var image =
                    new System.Windows.Controls.Image
                    {
                        Source = logoImage,
                        Width = 150,
                        Height = 55,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment =
                            System.Windows.HorizontalAlignment.Left
                    };

                var logoContainer =
                    new BlockUIContainer(image);

                logoContainer.TextAlignment =
                    TextAlignment.Left;

                var logoRow =
                    new TableRow();

                var logoCell =
                    new TableCell(logoContainer);

                logoCell.Padding =
                    new Thickness(0, 0, 0, 4);

                logoRow.Cells.Add(logoCell);

                rightGroup.Rows.Add(logoRow);
            }

            // The company name always gets a row, even when it is empty.
            var rightCompanyParagraph =
                new Paragraph(
                    new Run(company.CompanyName ?? ""));

            rightCompanyParagraph.FontSize =
                18.0;

            rightCompanyParagraph.FontWeight =
                FontWeights.Bold;

            rightCompanyParagraph.TextAlignment =
                TextAlignment.Left;

            rightCompanyParagraph.Margin =
                new Thickness(0, 0, 0, 2);

            TableRow rightRow =
                new TableRow();

            var rightCell =
                new TableCell(
                    rightCompanyParagraph);

            rightCell.Padding =
                new Thickness(0);

            rightRow.Cells.Add(rightCell);

            rightGroup.Rows.Add(rightRow);

            // The postal code gets the 〒 mark in front. For example, a code of 100-0001 prints as
            // 〒100-0001.
            if (!string.IsNullOrWhiteSpace(company.PostalCode))
            {
                var postalParagraph =
                    new Paragraph(
                        new Run("〒" + company.PostalCode));

                postalParagraph.TextAlignment =
                    TextAlignment.Right;

                postalParagraph.Margin =
                    new Thickness(0);

                var postalRow =
                    new TableRow();

                var postalCell =
                    new TableCell(postalParagraph);

                postalCell.Padding =
                    new Thickness(0);

                postalRow.Cells.Add(postalCell);

                rightGroup.Rows.Add(postalRow);
            }

            if (!string.IsNullOrWhiteSpace(company.Address))
            {
                var addressParagraph =
                    new Paragraph(
                        new Run(company.Address));

                addressParagraph.TextAlignment =
                    TextAlignment.Left;

                addressParagraph.Margin =
                    new Thickness(0);

                var addressRow =
                    new TableRow();

                var addressCell =
                    new TableCell(addressParagraph);

                addressCell.Padding =
                    new Thickness(0);

                addressRow.Cells.Add(addressCell);

                rightGroup.Rows.Add(addressRow);
            }

            if (!string.IsNullOrWhiteSpace(company.Address2))
            {
                var address2Paragraph =
                    new Paragraph(
                        new Run(company.Address2));

                address2Paragraph.TextAlignment =
                    TextAlignment.Right;

                address2Paragraph.Margin =
                    new Thickness(0);

                var address2Row =
                    new TableRow();

                var address2Cell =
                    new TableCell(address2Paragraph);

                address2Cell.Padding =
                    new Thickness(0);

                address2Row.Cells.Add(address2Cell);

                rightGroup.Rows.Add(address2Row);
            }

            // One row covers both numbers. Phone only prints TEL：<phone>, fax only prints
            // FAX：<fax>, and both print TEL：<phone>  FAX：<fax> with two spaces between.
            if (!string.IsNullOrWhiteSpace(company.Phone) ||
                !string.IsNullOrWhiteSpace(company.Fax))
            {
                string contact =
                    "";

                if (!string.IsNullOrWhiteSpace(company.Phone))
                {
                    contact +=
                        "TEL：" + company.Phone;
                }

                if (!string.IsNullOrWhiteSpace(company.Fax))
                {
                    // Adds the two-space separator only when a phone number is already in the
                    // string.
                    if (!string.IsNullOrWhiteSpace(contact))
                    {
                        contact += "  ";
                    }

                    contact +=
                        "FAX：" + company.Fax;
                }

                var contactParagraph =
                    new Paragraph(
                        new Run(contact));

                contactParagraph.TextAlignment =
                    TextAlignment.Right;

                contactParagraph.Margin =
                    new Thickness(0);

                var contactRow =
                    new TableRow();

                var contactCell =
                    new TableCell(contactParagraph);

                contactCell.Padding =
                    new Thickness(0);

                contactRow.Cells.Add(contactCell);

                rightGroup.Rows.Add(contactRow);
            }

            // The registration number row appears only when the company has one, with the label
            // 登録番号： in front.
            if (!string.IsNullOrWhiteSpace(company.InvoiceRegistrationNumber))
            {
                var invoiceParagraph =
                    new Paragraph(
                        new Run(
                            "登録番号：" +
                            company.InvoiceRegistrationNumber));

                invoiceParagraph.TextAlignment =
                    TextAlignment.Left;

                invoiceParagraph.Margin =
                    new Thickness(0);

                var invoiceRow =
                    new TableRow();

                var invoiceCell =
                    new TableCell(invoiceParagraph);

                invoiceCell.Padding =
                    new Thickness(0);

                invoiceRow.Cells.Add(invoiceCell);

                rightGroup.Rows.Add(invoiceRow);
            }

            rightTable.RowGroups.Add(rightGroup);

            // One outer cell holds the number and date paragraph stacked above the nested issuer
            // table, so both sit in the right-hand column.
            var rightCellContainer =
                new TableCell();

            rightCellContainer.Blocks.Add(deliveryInfoParagraph);
            rightCellContainer.Blocks.Add(rightTable);

            rightCellContainer.Padding =
                new Thickness(
                    20,
                    0,
                    0,
                    10);

            headerRow.Cells.Add(customerCell);
            headerRow.Cells.Add(rightCellContainer);

            headerGroup.Rows.Add(headerRow);

            headerTable.RowGroups.Add(
                headerGroup);

            doc.Blocks.Add(
                headerTable);

            // The subject line appears only when the box is not blank, as a bold label followed by
            // the trimmed text.
            if (!string.IsNullOrWhiteSpace(SubjectTextBox.Text))
            {
                var subjectParagraph =
                    new Paragraph();

                subjectParagraph.Margin =
                    new Thickness(
                        0,
                        15,
                        0,
                        8);

                subjectParagraph.Inlines.Add(
                    new Bold(
                        new Run("件名：")));

                subjectParagraph.Inlines.Add(
                    new Run(
                        SubjectTextBox.Text.Trim()));

                doc.Blocks.Add(
                    subjectParagraph);
            }

            // The same per-line rounding as UpdateTotals, so the printed figures match the window.
            decimal subtotalAmount =
                detailRows.Sum(x => x.Amount);

            decimal taxAmount =
                detailRows.Sum(x =>
                    Math.Round(
                        x.Amount * x.TaxRate / 100,
                        0,
                        MidpointRounding.AwayFromZero));

            decimal totalAmount =
                subtotalAmount + taxAmount;

            var totalParagraph =
                new Paragraph();

            totalParagraph.Margin =
                new Thickness(
                    0,
                    5,
                    0,
                    18);

            totalParagraph.FontSize = 16;
            totalParagraph.FontWeight = FontWeights.Bold;

            totalParagraph.Inlines.Add(
                new Run(
                    "納品金額　￥" +
                    totalAmount.ToString("N0") +
                    "（税込）"));

            doc.Blocks.Add(
                totalParagraph);

            // 明細テーブル
            Table detailTable =
                new Table();

            // Six columns with star widths 3 : 0.8 : 0.8 : 1.2 : 0.8 : 1.3, which sum to 7.9, so
            // the item name takes about 38% of the width. The header row and each data row must
            // add exactly six cells in this order.
            detailTable.CellSpacing = 0;

            detailTable.Columns.Add(
                new TableColumn
                {
                    Width =
                        new GridLength(
                            3.0,
                            GridUnitType.Star)
                });

            detailTable.Columns.Add(
                new TableColumn
                {
                    Width =
                        new GridLength(
                            0.8,
                            GridUnitType.Star)
                });

            detailTable.Columns.Add(
                new TableColumn
                {
                    Width =
                        new GridLength(
                            0.8,
                            GridUnitType.Star)
                });

            detailTable.Columns.Add(
                new TableColumn
                {
                    Width =
                        new GridLength(
                            1.2,
                            GridUnitType.Star)
                });

            detailTable.Columns.Add(
                new TableColumn
                {
                    Width =
                        new GridLength(
                            0.8,
                            GridUnitType.Star)
                });

            detailTable.Columns.Add(
                new TableColumn
                {
                    Width =
                        new GridLength(
                            1.3,
                            GridUnitType.Star)
                });

            var detailGroup =
                new TableRowGroup();

            // ヘッダー

            var headerDetailRow =
                new TableRow();

            // The header cells are bold and centred, and their order matches the columns set up
            // above: name, quantity, unit, price, rate, amount.
            AddPrintCell(
                headerDetailRow,
                "品名",
                true,
                TextAlignment.Center);

            AddPrintCell(
                headerDetailRow,
                "数量",
                true,
                TextAlignment.Center);

            AddPrintCell(
                headerDetailRow,
                "単位",
                true,
                TextAlignment.Center);

            AddPrintCell(
                headerDetailRow,
                "単価",
                true,
                TextAlignment.Center);

            AddPrintCell(
                headerDetailRow,
                "税率",
                true,
                TextAlignment.Center);

            AddPrintCell(
                headerDetailRow,
                "金額",
                true,
                TextAlignment.Center);

            detailGroup.Rows.Add(
                headerDetailRow);

            // One printed row per grid row, in grid order.
            foreach (var row in detailRows)
            {
                TableRow dataRow =
                    new TableRow();

                AddPrintCell(
                    dataRow,
                    row.Description,
                    false,
                    TextAlignment.Left);

                AddPrintCell(
                    dataRow,
                    row.Quantity.ToString("0.##"),
                    false,
                    TextAlignment.Right);

                AddPrintCell(
                    dataRow,
                    row.Unit,
                    false,
                    TextAlignment.Center);

                // Unit price and amount print as whole yen with grouping, while the quantity keeps
                // up to two decimals. For example, a unit price of 1234.57 prints as 1,235.
                AddPrintCell(
                    dataRow,
                    row.UnitPrice.ToString("N0"),
                    false,
                    TextAlignment.Right);

                AddPrintCell(
                    dataRow,
                    row.TaxRate.ToString("0.##") + "%",
                    false,
                    TextAlignment.Right);

                AddPrintCell(
                    dataRow,
                    row.Amount.ToString("N0"),
                    false,
                    TextAlignment.Right);

                detailGroup.Rows.Add(
                    dataRow);
            }

            detailTable.RowGroups.Add(
                detailGroup);

            doc.Blocks.Add(
                detailTable);

            // 合計テーブル

            Table totalTable =
                new Table();

            totalTable.CellSpacing = 0;

            totalTable.Margin =
                new Thickness(
                    0,
                    15,
                    0,
                    15);

            // The wide first column, with star widths 4 : 1.5 : 1.5, holds an empty cell in every
            // row. This pushes the labels and amounts to the right edge, below the amount column
            // of the line table.
            totalTable.Columns.Add(
                new TableColumn
                {
                    Width =
                        new GridLength(
                            4.0,
                            GridUnitType.Star)
                });

            totalTable.Columns.Add(
                new TableColumn
                {
                    Width =
                        new GridLength(
                            1.5,
                            GridUnitType.Star)
                });

            totalTable.Columns.Add(
                new TableColumn
                {
                    Width =
                        new GridLength(
                            1.5,
                            GridUnitType.Star)
                });

            var totalTableGroup =
                new TableRowGroup();

            var rowSubtotal =
                new TableRow();

            // AddPrintCell draws a border around every cell, this empty one included.
            AddPrintCell(
                rowSubtotal,
                "",
                false,
                TextAlignment.Left);

            AddPrintCell(
                rowSubtotal,
                "小計",
                true,
                TextAlignment.Right);

            AddPrintCell(
                rowSubtotal,
                subtotalAmount.ToString("N0") + " 円",
                false,
                TextAlignment.Right);

            totalTableGroup.Rows.Add(
                rowSubtotal);

            var rowTax =
                new TableRow();

            AddPrintCell(
                rowTax,
                "",
                false,
                TextAlignment.Left);

            AddPrintCell(
                rowTax,
                "消費税",
                true,
                TextAlignment.Right);

            AddPrintCell(
                rowTax,
                taxAmount.ToString("N0") + " 円",
                false,
                TextAlignment.Right);

            totalTableGroup.Rows.Add(
                rowTax);

            var rowTotal =
                new TableRow();

            AddPrintCell(
                rowTotal,
                "",
                false,
                TextAlignment.Left);

            AddPrintCell(
                rowTotal,
                "合計",
                true,
                TextAlignment.Right);

            // Only the grand total amount is bold. The subtotal and tax amounts are not.
            AddPrintCell(
                rowTotal,
                totalAmount.ToString("N0") + " 円",
                true,
                TextAlignment.Right);

            totalTableGroup.Rows.Add(
                rowTotal);

            totalTable.RowGroups.Add(
                totalTableGroup);

            doc.Blocks.Add(
                totalTable);

            // 備考

            if (!string.IsNullOrWhiteSpace(NoteTextBox.Text))
            {
                // The notes section is printed only when the box is not blank. It shows the
                // trimmed text under a bold 備考 heading inside a thin gray box.
                var noteTitle =
                    new Paragraph(
                        new Bold(
                            new Run("備考")));

                noteTitle.Margin =
                    new Thickness(
                        0,
                        10,
                        0,
                        3);

                doc.Blocks.Add(
                    noteTitle);

                var noteParagraph =
                    new Paragraph(
                        new Run(
                            NoteTextBox.Text.Trim()));

                noteParagraph.BorderBrush =
                    Brushes.Gray;

                noteParagraph.BorderThickness =
                    new Thickness(1);

                noteParagraph.Padding =
                    new Thickness(8);

                noteParagraph.LineHeight =
                    18;

                doc.Blocks.Add(
                    noteParagraph);
            }

            return doc;
        }

        /// <summary>
        /// Looks for a logo in a fixed folder under the user's local application data. Only these
        /// three names are tried, in order, so with both a png and a jpg present the png is used.
        /// It returns null when none of them exists.
        /// </summary>
        private string GetCompanyLogoPath()
        {
            var folder =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "RalrofenBusiness",
                    "CompanyLogo");

            // Only these exact names are found, so a file named differently, or with another
            // extension, is never used.
            string[] files =
            {
                "CompanyLogo.png",
                "CompanyLogo.jpg",
                "CompanyLogo.jpeg"
            };

            foreach (var file in files)
            {
                var path =
                    Path.Combine(folder, file);

                if (File.Exists(path))
                {
                    return path;
                }
            }

            // Null tells CreateDeliveryPrintDocument to leave the logo row out.
            return null;
        }

        /// <summary>
        /// Loads an image fully into memory for printing. The caller passes an absolute path, as
        /// GetCompanyLogoPath builds one from an absolute special folder.
        /// </summary>
        private BitmapImage LoadPrintBitmapImage(string filePath)
        {
            var bitmap = new BitmapImage();

            bitmap.BeginInit();
            // With OnLoad the image is decoded at EndInit and the file is not held open
            // afterwards, so the logo file can be replaced while the program runs.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
            bitmap.EndInit();
            // A frozen bitmap cannot be changed and can be used from any thread, which suits an
            // image placed in a print document.
            bitmap.Freeze();

            return bitmap;
        }

        /// <summary>
        /// Adds one bordered table cell holding one paragraph to the given row. Callers decide the
        /// text, the alignment and whether it is bold. Null text prints as an empty cell.
        /// </summary>
        private void AddPrintCell(
            TableRow row,
            string text,
            bool bold,
            TextAlignment alignment)
        {
            var paragraph =
                new Paragraph(
                    new Run(text ?? ""));

            // Removes the paragraph's default spacing, so a cell's height comes only from its
            // padding and text.
            paragraph.Margin =
                new Thickness(0);

            paragraph.TextAlignment =
                alignment;

            if (bold)
            {
                paragraph.FontWeight =
                    FontWeights.Bold;
            }

            var cell =
                new TableCell(paragraph);

            cell.BorderBrush =
                Brushes.Gray;

            cell.BorderThickness =
                new Thickness(0.5);

            cell.Padding =
                new Thickness(5);

            row.Cells.Add(cell);
        }

        /// <summary>
        /// Closes the window straight away, without asking. Anything not yet saved is discarded.
        /// </summary>
        private void Close_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
