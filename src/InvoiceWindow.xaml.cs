/*
 * Lets the user create or edit one invoice: the form adds or rewrites detail rows, and the totals
 * are recomputed after every change. When the window opens, it loads customers, products and the
 * next invoice number from DataService; the constructor that takes an id then overwrites those
 * fields with a stored invoice. The rows live in detailRows, which is bound to the grid and is the
 * only source for the totals, the saved document and the printout. Save copies the customer's and
 * the issuer's details into a SalesDocument and either inserts it or updates it, depending on
 * editingDocumentId. Print builds a FlowDocument from the current form state and sends it to a
 * PrintDialog without saving.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Markup;

namespace VelviVex;

public partial class InvoiceWindow : Window
{
    /// <summary>
    /// Bound to DetailDataGrid in the constructor, so adding, replacing or removing items here
    /// updates the grid. UpdateTotals, Save_Click and CreateInvoicePrintDocument all read these
    /// rows, so anything not in this collection is neither saved nor printed.
    /// </summary>
    private readonly ObservableCollection<InvoiceDetailRow> detailRows = new();

    public InvoiceWindow()
    {
        InitializeComponent();

        IssueDatePicker.SelectedDate = DateTime.Today;

        CustomerComboBox.ItemsSource = DataService.LoadCustomers();
        ProductComboBox.ItemsSource = DataService.LoadProducts();

        DetailDataGrid.ItemsSource = detailRows;

        // Fetched even when an existing invoice is opened; in that case LoadInvoice then replaces
        // it with the stored number.
        DocumentNumberTextBox.Text =
            DataService.GetNextInvoiceNumber(DateTime.Today);

        // With no rows yet, this shows 0 for the subtotal, the tax and the total.
        UpdateTotals();
    }

    /// <summary>
    /// Chaining to this() loads the customer and product lists first, which LoadInvoice needs: it
    /// finds the stored customer by searching CustomerComboBox.Items, which would be empty
    /// otherwise.
    /// </summary>
    public InvoiceWindow(long documentId)
        : this()
    {
        // 既存請求書を編集する場合
        LoadInvoice(documentId);
    }

    /// <summary>
    /// Null means a new invoice. It is set when a stored invoice loads or after the first
    /// successful insert, so a later Save calls UpdateInvoice instead of inserting a second copy.
    /// </summary>
    private long? editingDocumentId = null;

    private void LoadInvoice(long documentId)
    {
        var document =
            DataService.LoadInvoice(documentId);

        if (document == null)
        {
            MessageBox.Show(
                "請求書が見つかりません。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // This code still runs inside the constructor, so the close is deferred until the
            // window has loaded.
            Loaded += (sender, e) => Close();

            return;
        }

        // Set only after the lookup succeeds, so a missing id leaves the window in new-invoice
        // mode until it closes.
        editingDocumentId = document.Id;

        DocumentNumberTextBox.Text = document.DocumentNumber;
        IssueDatePicker.SelectedDate = document.IssueDate;
        // Filled before the customer is selected, so the subject auto-fill in
        // CustomerComboBox_SelectionChanged does not overwrite a stored subject; it fills in only
        // when the stored subject is blank.
        SubjectTextBox.Text = document.Subject;
        PersonInChargeTextBox.Text = document.PersonInCharge;
        NoteTextBox.Text = document.Notes;

        // 取引先選択
        if (document.CustomerId.HasValue)
        {
            // Matches by Id against the freshly loaded customer list. If the stored customer is no
            // longer listed, nothing is selected and Save and Print refuse until a customer is
            // picked.
            var customer = CustomerComboBox.Items
                .OfType<Customer>()
                .FirstOrDefault(x => x.Id == document.CustomerId.Value);

            if (customer != null)
            {
                CustomerComboBox.SelectedItem = customer;
            }
        }

        // 明細
        detailRows.Clear();

        foreach (var detail in document.Details)
        {
            // A null ProductId becomes 0. The stored Amount is copied as it is, not recomputed
            // from quantity and price, so the totals reflect the saved amounts.
            detailRows.Add(new InvoiceDetailRow
            {
                ProductId = detail.ProductId ?? 0,
                Description = detail.Description,
                Quantity = detail.Quantity,
                Unit = detail.Unit,
                UnitPrice = detail.UnitPrice,
                TaxRate = detail.TaxRate,
                Amount = detail.Amount
            });
        }

        UpdateTotals();
    }

    private void NewCustomer_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomerSettingsWindow
        {
            Owner = this
        };

        window.ShowDialog();

        // Reloads the list after the dialog closes so that a customer added there can be chosen.
        // The combo then holds newly loaded objects.
        CustomerComboBox.ItemsSource = DataService.LoadCustomers();
    }

    private void CustomerComboBox_SelectionChanged(
    object sender,
    SelectionChangedEventArgs e)
    {
        // SelectedItem is null when the selection is cleared, and the handler then does nothing.
        var customer = CustomerComboBox.SelectedItem as Customer;

        if (customer == null)
        {
            return;
        }

        // 件名が空の場合のみ自動補完
        if (string.IsNullOrWhiteSpace(SubjectTextBox.Text))
        {
            SubjectTextBox.Text =
                $"{customer.CompanyName} 請求";
        }
    }

    private void NewProduct_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProductSettingsWindow
        {
            Owner = this
        };

        window.ShowDialog();

        // Reloads the product list after the dialog so that new products can be chosen for detail
        // rows.
        ProductComboBox.ItemsSource = DataService.LoadProducts();
    }

    private void ProductComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var product = ProductComboBox.SelectedItem as Product;

        if (product == null)
        {
            return;
        }

        // Copies the product's defaults into the entry fields and leaves the quantity alone. With
        // "0.##", a price of 1200.50 shows as "1200.5" and a rate of 10.00 shows as "10".
        UnitTextBox.Text = product.Unit;
        UnitPriceTextBox.Text = product.UnitPrice.ToString("0.##");
        TaxRateTextBox.Text = product.TaxRate.ToString("0.##");
    }

    /// <summary>
    /// When not null, AddDetail_Click replaces this row instead of appending a new one. It is
    /// cleared after an update, or when this row is deleted.
    /// </summary>
    private InvoiceDetailRow? editingDetailRow = null;

    private void DetailDataGrid_SelectionChanged(
    object sender,
    SelectionChangedEventArgs e)
    {
        // Clearing the grid selection, as AddDetail_Click and DeleteDetail_Click do, raises this
        // handler with no item; returning early keeps the edit state unchanged.
        if (DetailDataGrid.SelectedItem
            is not InvoiceDetailRow selectedRow)
        {
            return;
        }

        editingDetailRow = selectedRow;

        // Finds the row's product by ProductId. A row loaded with ProductId 0 usually matches
        // nothing, so the product selection is cleared.
        var product =
            ProductComboBox.Items
                .OfType<Product>()
                .FirstOrDefault(x => x.Id == selectedRow.ProductId);

        if (product != null)
        {
            // If this changes the selection, ProductComboBox_SelectionChanged fills unit, price
            // and rate from the product's defaults. The assignments below run afterwards, so the
            // row's own values win.
            ProductComboBox.SelectedItem = product;
        }
        else
        {
            ProductComboBox.SelectedItem = null;
        }

        QuantityTextBox.Text =
            selectedRow.Quantity.ToString("0.##");

        UnitTextBox.Text = selectedRow.Unit;

        UnitPriceTextBox.Text =
            selectedRow.UnitPrice.ToString("0.##");

        TaxRateTextBox.Text =
            selectedRow.TaxRate.ToString("0.##");

        // The changed label is the only visible sign that the next click will rewrite the selected
        // row.
        AddDetailButton.Content = "明細更新";
    }

    /// <summary>
    /// Checks product, quantity, unit price and tax rate in that order; the first failure shows a
    /// message and changes nothing. Only the quantity has a range check (above 0). The unit price
    /// and tax rate only have to parse, so zero or negative values pass.
    /// </summary>
    private void AddDetail_Click(object sender, RoutedEventArgs e)
    {
        if (ProductComboBox.SelectedItem is not Product product)
        {
            MessageBox.Show(
                "品目を選択してください.",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // decimal.TryParse uses the current culture, so the separators the user types must match
        // it.
        if (!decimal.TryParse(
            QuantityTextBox.Text,
            out decimal quantity))
        {
            MessageBox.Show(
                "数量を正しく入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (quantity <= 0)
        {
            MessageBox.Show(
                "数量は0より大きい値を入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (!decimal.TryParse(
            UnitPriceTextBox.Text,
            out decimal unitPrice))
        {
            MessageBox.Show(
                "単価を正しく入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (!decimal.TryParse(
            TaxRateTextBox.Text,
            out decimal taxRate))
        {
            MessageBox.Show(
                "税率を正しく入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // Rounds the line amount to whole yen, halves away from zero. For example, 3 × 333.5 =
        // 1000.5 becomes 1001, and 2.5 × 101 = 252.5 becomes 253.
        decimal amount = Math.Round(
            quantity * unitPrice, 0, MidpointRounding.AwayFromZero);

        // Update mode, entered by selecting a grid row in DetailDataGrid_SelectionChanged.
        if (editingDetailRow is not null)
        {
            // This is -1 if the row has left the collection. Nothing is replaced then, but the
            // mode is still reset below.
            int index =
                detailRows.IndexOf(editingDetailRow);

            if (index >= 0)
            {
                // A new object is built and stored at the same index instead of changing the old
                // one. The collection then raises a replace notification, which the grid shows.
                var updatedRow =
                    new InvoiceDetailRow
                    {
                        ProductId = product.Id,
                        Description = product.ProductName,
                        Quantity = quantity,
                        Unit = UnitTextBox.Text.Trim(),
                        UnitPrice = unitPrice,
                        TaxRate = taxRate,
                        Amount = amount
                    };

                detailRows[index] = updatedRow;
            }

            editingDetailRow = null;

            // Clearing the selection raises DetailDataGrid_SelectionChanged, which returns early
            // on a null item.
            DetailDataGrid.SelectedItem = null;

            UpdateTotals();

            AddDetailButton.Content = "明細追加";

            // Resets the entry area to its defaults: no product, quantity 1, empty unit and price,
            // and a 10 percent rate. Setting the product to null raises
            // ProductComboBox_SelectionChanged, which ignores null.
            ProductComboBox.SelectedItem = null;
            QuantityTextBox.Text = "1";
            UnitTextBox.Text = "";
            UnitPriceTextBox.Text = "";
            TaxRateTextBox.Text = "10";

            return;
        }

        // Add mode. The description always comes from the product name, so rows added here cannot
        // carry a custom description.
        var row = new InvoiceDetailRow
        {
            ProductId = product.Id,
            Description = product.ProductName,
            Quantity = quantity,
            Unit = UnitTextBox.Text.Trim(),
            UnitPrice = unitPrice,
            TaxRate = taxRate,
            Amount = amount
        };

        // Appends to the end of the list, so the grid and the printout keep the order rows were
        // entered in.
        detailRows.Add(row);

        UpdateTotals();

        ProductComboBox.SelectedItem = null;
        QuantityTextBox.Text = "1";
        UnitTextBox.Text = "";
        UnitPriceTextBox.Text = "";
        TaxRateTextBox.Text = "10";
    }

    private void DeleteDetail_Click(object sender, RoutedEventArgs e)
    {
        // Deletes the row currently selected in the grid, which need not be the row being edited.
        if (DetailDataGrid.SelectedItem is not InvoiceDetailRow row)
        {
            MessageBox.Show(
                "削除する明細を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        detailRows.Remove(row);

        // Without this, update mode would still point at the removed row, and the next click would
        // find index -1 and drop the entry without adding it. The entry fields keep their values.
        if (ReferenceEquals(editingDetailRow, row))
        {
            editingDetailRow = null;
            AddDetailButton.Content = "明細追加";
        }

        DetailDataGrid.SelectedItem = null;
        UpdateTotals();
    }

    /// <summary>
    /// Sums the amounts per tax rate and rounds the tax once per group, not once per row. Example:
    /// two 10% rows of 1005 each give 2010 × 10 / 100 = 201, whereas rounding per row would give
    /// 101 + 101 = 202. With no rows it returns 0.
    /// </summary>
    private decimal CalculateTaxByRateGroup()
    {
        decimal taxTotal = 0;

        var groupedRows = detailRows
            .GroupBy(x => x.TaxRate);

        foreach (var group in groupedRows)
        {
            decimal groupSubtotal = group.Sum(x => x.Amount);

            // The rate is stored as a percentage, hence the division by 100. An 8% group of 1000
            // gives 80; a 10% group of 555 gives 55.5, which becomes 56.
            decimal tax = Math.Round(
                groupSubtotal * group.Key / 100m,
                0,
                MidpointRounding.AwayFromZero);

            taxTotal += tax;
        }

        return taxTotal;
    }

    /// <summary>
    /// Called after every change to detailRows. Format "N0" shows whole numbers with the current
    /// culture's group separator, for example 12345 as "12,345".
    /// </summary>
    private void UpdateTotals()
    {
        decimal subtotal = detailRows.Sum(x => x.Amount);
        decimal tax = CalculateTaxByRateGroup();
        decimal total = subtotal + tax;

        SubtotalTextBlock.Text = $"{subtotal:N0} 円";
        TaxTextBlock.Text = $"{tax:N0} 円";
        TotalTextBlock.Text = $"{total:N0} 円";
    }

    /// <summary>
    /// Checks customer, issue date, at least one row, document number and the issuer's company
    /// settings in that order; each failure shows a message and returns before anything is written.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (CustomerComboBox.SelectedItem is not Customer customer)
        {
            MessageBox.Show(
                "取引先を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (IssueDatePicker.SelectedDate == null)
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
                "請求明細を1件以上追加してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (string.IsNullOrWhiteSpace(DocumentNumberTextBox.Text))
        {
            MessageBox.Show(
                "請求番号がありません。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // The issuer's details are read at save time and copied into the document below, so a save
        // needs them to exist.
        var company =
            DataService.LoadCompanySettings();

        if (company == null)
        {
            MessageBox.Show(
                "自社情報が登録されていません。\n先に自社情報を登録してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // Recomputed from the rows with the same methods UpdateTotals uses, not read back from the
        // text blocks, so the stored totals match the grid.
        decimal subtotal = detailRows.Sum(x => x.Amount);
        decimal tax = CalculateTaxByRateGroup();
        decimal totalAmount = subtotal + tax;

        // Id 0 marks a new document. Customer and issuer fields are copied into the document, with
        // any null replaced by an empty string, and Status is always "Saved".
        var document = new SalesDocument
        {
            Id = editingDocumentId ?? 0,
            DocumentNumber = DocumentNumberTextBox.Text.Trim(),
            CustomerId = customer.Id,
            IssueDate = IssueDatePicker.SelectedDate.Value,
            Subject = SubjectTextBox.Text.Trim(),
            PersonInCharge = PersonInChargeTextBox.Text.Trim(),
            Notes = NoteTextBox.Text.Trim(),
            PaymentTerms = customer.PaymentTerms ?? "",
            Subtotal = subtotal,
            TaxAmount = tax,
            TotalAmount = totalAmount,
            Status = "Saved",

            CustomerCompanyName = customer.CompanyName ?? "",
            CustomerDepartmentName = customer.DepartmentName ?? "",
            CustomerContactName = customer.ContactName ?? "",
            CustomerHonorific = customer.Honorific ?? "",
            CustomerPostalCode = customer.PostalCode ?? "",
            CustomerAddress = customer.Address ?? "",
            CustomerPhone = customer.Phone ?? "",
            CustomerFax = customer.Fax ?? "",
            CustomerEmail = customer.Email ?? "",

            IssuerCompanyName = company.CompanyName ?? "",
            IssuerPostalCode = company.PostalCode ?? "",
            IssuerAddress = company.Address ?? "",
            IssuerPhone = company.Phone ?? "",
            IssuerFax = company.Fax ?? "",
            IssuerEmail = company.Email ?? "",
            IssuerInvoiceRegistrationNumber =
                company.InvoiceRegistrationNumber ?? "",

            IssuerBankName = company.BankName ?? "",
            IssuerBankBranchName = company.BankBranchName ?? "",
            IssuerBankAccountType = company.BankAccountType ?? "",
            IssuerBankAccountNumber = company.BankAccountNumber ?? "",
            IssuerBankAccountHolder = company.BankAccountHolder ?? ""
        };

        // Each row becomes a detail with an empty Note; the row order is kept.
        foreach (var row in detailRows)
        {
            document.Details.Add(new SalesDocumentDetail
            {
                ProductId = row.ProductId,
                Description = row.Description,
                Quantity = row.Quantity,
                Unit = row.Unit,
                UnitPrice = row.UnitPrice,
                TaxRate = row.TaxRate,
                Amount = row.Amount,
                Note = ""
            });
        }

        try
        {
            // An invoice that was loaded, or saved once already in this window, goes to
            // UpdateInvoice with its existing Id.
            if (editingDocumentId.HasValue)
            {
                DataService.UpdateInvoice(document);

                MessageBox.Show(
                    "請求書を更新しました。\n\n" +
                    $"請求番号：{document.DocumentNumber}",
                    "更新完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                // Keeping the returned id sends the next Save to UpdateInvoice. If SaveInvoice
                // throws, the id stays null and a retry inserts again.
                editingDocumentId = DataService.SaveInvoice(document);

                MessageBox.Show(
                    "請求書を保存しました。\n\n" +
                    $"請求番号：{document.DocumentNumber}",
                    "保存完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Any failure from DataService is shown to the user and swallowed; the form keeps its
            // contents, so the user can retry.
            MessageBox.Show(
                "請求書の保存中にエラーが発生しました。\n\n" +
                ex.Message,
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Prints the current form state, which may be unsaved. It runs the same checks as Save except
    /// for the document number, which may be blank on the printout.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (CustomerComboBox.SelectedItem is not Customer customer)
        {
            MessageBox.Show(
                "取引先を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (IssueDatePicker.SelectedDate == null)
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
                "請求明細を1件以上追加してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var company = DataService.LoadCompanySettings();

        if (company == null)
        {
            MessageBox.Show(
                "自社情報が登録されていません。\n先に自社情報を登録してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        try
        {
            // Built before the printer dialog, so a failure here, such as an unreadable logo file,
            // is reported before any dialog appears.
            var document = CreateInvoicePrintDocument(customer, company);

            var printDialog = new PrintDialog();

            if (printDialog.ShowDialog() != true)
            {
                return;
            }

            // The page size is known only after a printer is chosen; these values replace the
            // FlowDocument defaults so that layout fills the printable area.
            document.PageWidth = printDialog.PrintableAreaWidth;
            document.PageHeight = printDialog.PrintableAreaHeight;
            document.PagePadding = new Thickness(45);
            // An infinite column width keeps the content in a single column; otherwise a
            // FlowDocument may split a wide page into several columns.
            document.ColumnWidth = double.PositiveInfinity;

            IDocumentPaginatorSource paginatorSource = document;

            // The job name includes the trimmed invoice number, which is how the job appears in
            // the print queue.
            printDialog.PrintDocument(
                paginatorSource.DocumentPaginator,
                $"請求書 {DocumentNumberTextBox.Text.Trim()}");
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
    /// Lays out, top to bottom: the title; a two-column header (customer on the left, invoice
    /// number, date and issuer block on the right); the subject; the total amount; the detail
    /// table; the totals table; and the notes. It reads the entry controls directly, and
    /// IssueDatePicker.SelectedDate must not be null, which Print_Click checks first.
    /// </summary>
    private FlowDocument CreateInvoicePrintDocument(
        Customer customer,
        CompanySettings company)
    {
        var document = new FlowDocument();

        document.FontFamily = new FontFamily(
            "Yu Gothic UI");

        document.FontSize = 11;
        document.PagePadding = new Thickness(45);
        document.ColumnWidth = double.PositiveInfinity;

        var titleParagraph = new Paragraph(new Run("請 求 書"))
        {
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 25)
        };

        document.Blocks.Add(titleParagraph);

        var headerTable = new Table
        {
            CellSpacing = 0
        };

        // The ratio 1.24 : 0.76 splits the header width about 62% to 38% between the customer
        // block and the issuer block.
        headerTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(1.24, GridUnitType.Star)
            });

        headerTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(0.76, GridUnitType.Star)
            });

        var headerGroup = new TableRowGroup();

        var headerRow = new TableRow();

        string customerNameText =
            customer.CompanyName ?? "";

        string customerDepartmentText =
            customer.DepartmentName ?? "";

        string customerContactText =
            customer.ContactName ?? "";

        string customerHonorificText =
            customer.Honorific ?? "";

        // Builds the customer block one line at a time: company name, then the department if
        // present, then the contact followed by the stored honorific, or a fixed default honorific
        // when none is stored. No contact means no honorific line.
        string customerText = customerNameText;

        if (!string.IsNullOrWhiteSpace(customerDepartmentText))
        {
            customerText += $"\n{customerDepartmentText}";
        }

        if (!string.IsNullOrWhiteSpace(customerContactText))
        {
            customerText +=
                $"\n{customerContactText}" +
                (string.IsNullOrWhiteSpace(customerHonorificText)
                    ? " 様"
                    : $" {customerHonorificText}");
        }

        var customerParagraph = new Paragraph(
            new Run(customerText))
        {
            FontSize = 14,
            FontWeight = FontWeights.Bold
        };

        var customerCell = new TableCell(customerParagraph)
        {
            Padding = new Thickness(0, 0, 20, 10)
        };

        // Right-aligned invoice number and issue date sit above the issuer table in the same cell.
        var issueParagraph = new Paragraph()
        {
            TextAlignment = TextAlignment.Right
        };

        issueParagraph.Inlines.Add(new Run($"請求番号：{DocumentNumberTextBox.Text.Trim()}\n発行日：{IssueDatePicker.SelectedDate.Value:yyyy/MM/dd}"));

        var companyTable = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 12, 0, 0)
        };

        companyTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

        var companyGroup = new TableRowGroup();

        // A logo row is added only when a file is found; otherwise the issuer block starts with
        // the company name.
        string? logoPath = GetCompanyLogoPath();

        if (!string.IsNullOrWhiteSpace(logoPath))
        {
            BitmapImage logoImageSource =
                LoadPrintBitmapImage(logoPath);

            // Width and height set a 150 × 55 box; Uniform scales the logo to fit inside it
            // without distortion.
            var logoImage = new System.Windows.Controls.Image
            {
                Source = logoImageSource,
                Width = 150,
                Height = 55,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };

            // BlockUIContainer is needed to place a UI element such as an Image inside a flow
            // document cell.
            var logoContainer = new BlockUIContainer(logoImage)
            {
                TextAlignment = TextAlignment.Left
            };

            var logoRow = new TableRow();

            var logoCell = new TableCell(logoContainer)
            {
                Padding = new Thickness(0, 0, 0, 4)
            };

            logoRow.Cells.Add(logoCell);

            companyGroup.Rows.Add(logoRow);
        }

        var companyNameParagraph = new Paragraph(
            new Run(company.CompanyName ?? ""))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(0, 0, 0, 2)
        };

        var companyNameRow = new TableRow();

        var companyNameCell = new TableCell(companyNameParagraph)
        {
            Padding = new Thickness(0)
        };

        companyNameRow.Cells.Add(companyNameCell);

        companyGroup.Rows.Add(companyNameRow);

        // Each issuer line below is added only when its value is not blank, so missing fields
        // leave no empty rows. The alignment is set per row.
        if (!string.IsNullOrWhiteSpace(company.PostalCode))
        {
            var postalParagraph = new Paragraph(
                new Run($"〒{company.PostalCode}"))
            {
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0)
            };

            var postalRow = new TableRow();

            var postalCell = new TableCell(postalParagraph)
            {
                Padding = new Thickness(0)
            };

            postalRow.Cells.Add(postalCell);

            companyGroup.Rows.Add(postalRow);
        }

        if (!string.IsNullOrWhiteSpace(company.Address))
        {
            var addressParagraph = new Paragraph(
                new Run(company.Address))
            {
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0)
            };

            var addressRow = new TableRow();

            var addressCell = new TableCell(addressParagraph)
            {
                Padding = new Thickness(0)
            };

            addressRow.Cells.Add(addressCell);

            companyGroup.Rows.Add(addressRow);
        }

        if (!string.IsNullOrWhiteSpace(company.Address2))
        {
            var address2Paragraph = new Paragraph(
                new Run(company.Address2))
            {
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0)
            };

            var address2Row = new TableRow();

            var address2Cell = new TableCell(address2Paragraph)
            {
                Padding = new Thickness(0)
            };

            address2Row.Cells.Add(address2Cell);

            companyGroup.Rows.Add(address2Row);
        }

        if (!string.IsNullOrWhiteSpace(company.Phone) ||
            !string.IsNullOrWhiteSpace(company.Fax))
        {
            // Joins the present parts with two spaces: "TEL：x" alone, "FAX：y" alone, or "TEL：x
            // FAX：y" when both are present.
            string contactText = "";

            if (!string.IsNullOrWhiteSpace(company.Phone))
            {
                contactText =
                    $"TEL：{company.Phone}";
            }

            if (!string.IsNullOrWhiteSpace(company.Fax))
            {
                if (!string.IsNullOrWhiteSpace(contactText))
                {
                    contactText += "  ";
                }

                contactText +=
                    $"FAX：{company.Fax}";
            }

            var contactParagraph = new Paragraph(
                new Run(contactText))
            {
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0)
            };

            var contactRow = new TableRow();

            var contactCell = new TableCell(contactParagraph)
            {
                Padding = new Thickness(0)
            };

            contactRow.Cells.Add(contactCell);

            companyGroup.Rows.Add(contactRow);
        }

        if (!string.IsNullOrWhiteSpace(
            company.InvoiceRegistrationNumber))
        {
            var invoiceRegParagraph = new Paragraph(
                new Run(
                    $"登録番号：{company.InvoiceRegistrationNumber}"))
            {
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0)
            };

            var invoiceRegRow = new TableRow();

            var invoiceRegCell = new TableCell(invoiceRegParagraph)
            {
                Padding = new Thickness(0)
            };

            invoiceRegRow.Cells.Add(invoiceRegCell);

            companyGroup.Rows.Add(invoiceRegRow);
        }

        companyTable.RowGroups.Add(companyGroup);

        // Stacks the issue paragraph above the issuer table in the right header column.
        var rightInfoCell = new TableCell();

        rightInfoCell.Blocks.Add(issueParagraph);
        rightInfoCell.Blocks.Add(companyTable);

        rightInfoCell.Padding = new Thickness(20, 0, 0, 10);

        headerRow.Cells.Add(customerCell);
        headerRow.Cells.Add(rightInfoCell);

        headerGroup.Rows.Add(headerRow);

        headerTable.RowGroups.Add(headerGroup);

        document.Blocks.Add(headerTable);

        if (!string.IsNullOrWhiteSpace(SubjectTextBox.Text))
        {
            var subjectParagraph = new Paragraph
            {
                Margin = new Thickness(0, 15, 0, 8)
            };

            subjectParagraph.Inlines.Add(
                new Bold(new Run("件名：")));

            subjectParagraph.Inlines.Add(
                new Run(SubjectTextBox.Text.Trim()));

            document.Blocks.Add(subjectParagraph);
        }

        // Uses the same sum and per-rate tax as UpdateTotals and Save_Click, so the printed
        // figures match the screen for the same rows.
        decimal subtotalForDisplay =
            detailRows.Sum(x => x.Amount);

        decimal taxForDisplay = CalculateTaxByRateGroup();

        decimal totalForDisplay =
            subtotalForDisplay + taxForDisplay;

        // 金額始
        var amountParagraph = new Paragraph
        {
            Margin = new Thickness(0, 5, 0, 18),
            FontSize = 16,
            FontWeight = FontWeights.Bold
        };

        amountParagraph.Inlines.Add(
            new Run(
                $"請求金額　￥{totalForDisplay:N0}（税込）"));

        document.Blocks.Add(amountParagraph);
        // 金額終

        var detailTable = new Table
        {
            CellSpacing = 0
        };

        // Six columns in the ratio 3.0 : 0.8 : 0.8 : 1.2 : 0.8 : 1.3 (total 7.9), so the
        // description takes about 38% of the width. The header cells and each data row must add
        // cells in this same order.
        detailTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(3.0, GridUnitType.Star)
            });

        detailTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(0.8, GridUnitType.Star)
            });

        detailTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(0.8, GridUnitType.Star)
            });

        detailTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(1.2, GridUnitType.Star)
            });

        detailTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(0.8, GridUnitType.Star)
            });

        detailTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(1.3, GridUnitType.Star)
            });

        var detailGroup = new TableRowGroup();

        var detailHeaderRow = new TableRow();

        AddPrintCell(detailHeaderRow, "品名", true, TextAlignment.Center);
        AddPrintCell(detailHeaderRow, "数量", true, TextAlignment.Center);
        AddPrintCell(detailHeaderRow, "単位", true, TextAlignment.Center);
        AddPrintCell(detailHeaderRow, "単価", true, TextAlignment.Center);
        AddPrintCell(detailHeaderRow, "税率", true, TextAlignment.Center);
        AddPrintCell(detailHeaderRow, "金額", true, TextAlignment.Center);

        detailGroup.Rows.Add(detailHeaderRow);

        foreach (var row in detailRows)
        {
            var tableRow = new TableRow();

            AddPrintCell(tableRow, row.Description, false, TextAlignment.Left);
            AddPrintCell(tableRow, row.Quantity.ToString("0.##"), false, TextAlignment.Right);
            AddPrintCell(tableRow, row.Unit, false, TextAlignment.Center);
            // The unit price prints with no decimals, while the quantity and rate keep up to two.
            AddPrintCell(tableRow, row.UnitPrice.ToString("N0"), false, TextAlignment.Right);
            AddPrintCell(tableRow, row.TaxRate.ToString("0.##") + "%", false, TextAlignment.Right);
            AddPrintCell(tableRow, row.Amount.ToString("N0"), false, TextAlignment.Right);

            detailGroup.Rows.Add(tableRow);
        }

        detailTable.RowGroups.Add(detailGroup);

        document.Blocks.Add(detailTable);

        var totalTable = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 15, 0, 15)
        };

        // The wide first column is an empty spacer that pushes the labels and amounts to the right
        // edge; each totals row adds a blank cell for it.
        totalTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(4, GridUnitType.Star)
            });

        totalTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(1.5, GridUnitType.Star)
            });

        totalTable.Columns.Add(
            new TableColumn
            {
                Width = new GridLength(1.5, GridUnitType.Star)
            });

        var totalGroup = new TableRowGroup();

        var subtotalRow = new TableRow();

        AddPrintCell(subtotalRow, "", false, TextAlignment.Left);
        AddPrintCell(subtotalRow, "小計", true, TextAlignment.Right);
        AddPrintCell(subtotalRow,
            $"{subtotalForDisplay:N0} 円",
            false,
            TextAlignment.Right);

        totalGroup.Rows.Add(subtotalRow);

        var taxRow = new TableRow();

        AddPrintCell(taxRow, "", false, TextAlignment.Left);
        AddPrintCell(taxRow, "消費税", true, TextAlignment.Right);
        AddPrintCell(taxRow,
            $"{taxForDisplay:N0} 円",
            false,
            TextAlignment.Right);

        totalGroup.Rows.Add(taxRow);

        var grandTotalRow = new TableRow();

        AddPrintCell(grandTotalRow, "", false, TextAlignment.Left);
        AddPrintCell(grandTotalRow, "合計", true, TextAlignment.Right);
        AddPrintCell(grandTotalRow,
            $"{totalForDisplay:N0} 円",
            true,
            TextAlignment.Right);

        totalGroup.Rows.Add(grandTotalRow);

        totalTable.RowGroups.Add(totalGroup);

        document.Blocks.Add(totalTable);

        // The notes section appears only when the notes box has text; the text is trimmed and
        // printed inside a gray border.
        if (!string.IsNullOrWhiteSpace(NoteTextBox.Text))
        {
            var noteTitleParagraph = new Paragraph(
                new Bold(new Run("備考")))
            {
                Margin = new Thickness(0, 10, 0, 3)
            };

            document.Blocks.Add(noteTitleParagraph);

            var noteParagraph = new Paragraph(
                new Run(NoteTextBox.Text.Trim()))
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                LineHeight = 18
            };

            document.Blocks.Add(noteParagraph);
        }

        return document;
    }

    /// <summary>
    /// Checks png, then jpg, then jpeg in a fixed folder under the local application data
    /// directory; the first one that exists wins. It returns null when none exists.
    /// </summary>
    private string? GetCompanyLogoPath()
    {
        string logoFolder =
            System.IO.Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "RalrofenBusiness",
                "CompanyLogo");

        string[] logoCandidates =
        {
            "CompanyLogo.png",
            "CompanyLogo.jpg",
            "CompanyLogo.jpeg"
        };

        foreach (var logoFile in logoCandidates)
        {
            string logoPath =
                System.IO.Path.Combine(logoFolder, logoFile);

            if (File.Exists(logoPath))
            {
                return logoPath;
            }
        }

        return null;
    }

    /// <summary>
    /// OnLoad reads the whole image during EndInit, so the file is not read again later. Freezing
    /// makes the bitmap read-only before it goes into the document. An absolute Uri is required,
    /// which the rooted path from GetCompanyLogoPath provides.
    /// </summary>
    private BitmapImage LoadPrintBitmapImage(string filePath)
    {
        var image = new BitmapImage();

        image.BeginInit();

        image.CacheOption =
            BitmapCacheOption.OnLoad;

        image.UriSource =
            new Uri(filePath, UriKind.Absolute);

        image.EndInit();

        image.Freeze();

        return image;
    }

    /// <summary>
    /// Adds one bordered cell to a row. Null text becomes empty, so a row with a missing unit or
    /// description still gets its cell, and the columns stay aligned.
    /// </summary>
    private void AddPrintCell(TableRow row, string text, bool bold, TextAlignment alignment)
    {
        var paragraph = new Paragraph(new Run(text ?? ""))
        {
            Margin = new Thickness(0),
            TextAlignment = alignment
        };

        if (bold)
        {
            paragraph.FontWeight = FontWeights.Bold;
        }

        // The thin gray border on every cell draws the table's grid lines, since the tables use no
        // cell spacing.
        var cell = new TableCell(paragraph)
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(5)
        };

        row.Cells.Add(cell);
    }

    /// <summary>
    /// Closes without asking, so unsaved rows and fields are lost.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
