/*
 * Lets the user create or edit one estimate and then save or print it. The detailRows collection
 * is bound to the grid and holds the detail lines. The entry fields below the grid serve both to
 * add a line and to update one: editingDetailRow decides which. UpdateTotals, Save_Click and
 * CreateEstimatePrintDocument each derive the subtotal, tax and total from those rows by the same
 * per-line rounding rule. Save_Click copies the customer and issuer details into a SalesDocument
 * and calls DataService.SaveEstimate or UpdateEstimate, depending on editingDocumentId.
 * Print_Click builds a FlowDocument from the current on-screen values and sends it to the printer
 * chosen in a PrintDialog.
 */
using ClosedXML.Excel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.IO;

namespace VelviVex;

public partial class EstimateWindow : Window
{
    /// <summary>
    /// Id of the stored estimate this window edits, or null for a new estimate. Save_Click uses it
    /// to choose between UpdateEstimate and SaveEstimate. After a first successful save it holds
    /// the returned id, so pressing save again updates that record instead of inserting a second
    /// one.
    /// </summary>
    private long? editingDocumentId;
    /// <summary>
    /// Grid row whose values are loaded into the entry fields. While this is set, AddDetail_Click
    /// replaces that row instead of appending a new one. It is cleared after the update, and also
    /// when that row is deleted.
    /// </summary>
    private EstimateDetailRow? editingDetailRow;

    /// <summary>
    /// Bound as the grid's ItemsSource, so adding, replacing or removing items redraws the grid. It
    /// is the only data read for the totals, the saved details and the printed table.
    /// </summary>
    private readonly ObservableCollection<EstimateDetailRow> detailRows = new();

    /// <summary>
    /// Prepares a blank estimate: today's issue date, customers and products loaded into the combo
    /// boxes, the grid bound to detailRows, and a proposed number from DataService for today.
    /// </summary>
    public EstimateWindow()
    {
        // InitializeComponent must run before any named control is touched, because it is what
        // creates them from the XAML.
        InitializeComponent();

        IssueDatePicker.SelectedDate = DateTime.Today;
        CustomerComboBox.ItemsSource = DataService.LoadCustomers();
        ProductComboBox.ItemsSource = DataService.LoadProducts();
        DetailDataGrid.ItemsSource = detailRows;

        // For the editing constructor this proposed number is replaced by the stored one in
        // LoadEstimate.
        DocumentNumberTextBox.Text = DataService.GetNextEstimateNumber(DateTime.Today);

        // With no rows yet, this shows 0 円 for the subtotal, tax and total.
        UpdateTotals();
    }

    /// <summary>
    /// Chaining to the parameterless constructor fills CustomerComboBox first, and LoadEstimate
    /// needs those items to find the stored customer. It also fetches a proposed new number, which
    /// LoadEstimate then overwrites.
    /// </summary>
    public EstimateWindow(long documentId)
        : this()
    {
        LoadEstimate(documentId);
    }

    /// <summary>
    /// Copies a stored estimate into the header fields and the grid. When the id is not found, it
    /// shows a message and closes the window once it is shown.
    /// </summary>
    private void LoadEstimate(long documentId)
    {
        var document = DataService.LoadEstimate(documentId);

        if (document == null)
        {
            MessageBox.Show(
                "見積書が見つかりません。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );

            // The window is closed once it has loaded, since a window closed in its constructor
            // cannot be shown by the caller. The return stops the fields from being filled.
            Loaded += (sender, e) => Close();
            return;
        }

        // From here on, saving goes through UpdateEstimate for this id.
        editingDocumentId = document.Id;

        DocumentNumberTextBox.Text = document.DocumentNumber;
        IssueDatePicker.SelectedDate = document.IssueDate;

        SubjectTextBox.Text = document.Subject;
        PersonInChargeTextBox.Text = document.PersonInCharge;
        NoteTextBox.Text = document.Notes;

        // The customer is looked up by id among the loaded items, because SelectedItem has to be
        // one of the list's objects. If no item matches, the combo box stays empty and Save_Click
        // will ask for a customer. The subject was filled above, so the selection handler's
        // suggestion does not replace a stored, non-blank subject.
        if (document.CustomerId.HasValue)
        {
            var customer = CustomerComboBox.Items
                .OfType<Customer>()
                .FirstOrDefault(x => x.Id == document.CustomerId.Value);

            if (customer != null)
            {
                CustomerComboBox.SelectedItem = customer;
            }
        }

        // Clears the grid before filling it with the stored lines.
        detailRows.Clear();

        foreach (var detail in document.Details)
        {
            // A detail with no product id becomes ProductId 0, which matches no product when that
            // row is later selected. Amount is copied as stored, not recomputed from quantity and
            // price.
            detailRows.Add(new EstimateDetailRow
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

        // The displayed tax is recomputed from the loaded rows by the same rule used when saving.
        // The stored TaxAmount is not read.
        UpdateTotals();
    }


    /// <summary>
    /// Opens the customer settings modally, then reloads the list so customers added there can be
    /// chosen without reopening this window.
    /// </summary>
    private void NewCustomer_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomerSettingsWindow
        {
            Owner = this
        };

        window.ShowDialog();

        CustomerComboBox.ItemsSource = DataService.LoadCustomers();
    }

    /// <summary>
    /// Suggests a subject from the company name plus a fixed suffix, but only while the subject box
    /// is blank, so typed text is never replaced. A null CompanyName leaves just the suffix,
    /// because concatenating null with a string in C# yields the string.
    /// </summary>
    private void CustomerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CustomerComboBox.SelectedItem is not Customer customer)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SubjectTextBox.Text))
        {
            SubjectTextBox.Text = customer.CompanyName + " 御見積";
        }
    }

    /// <summary>
    /// Same pattern as NewCustomer_Click: a modal settings window, then a reload of the product
    /// list.
    /// </summary>
    private void NewProduct_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProductSettingsWindow
        {
            Owner = this
        };

        window.ShowDialog();

        ProductComboBox.ItemsSource = DataService.LoadProducts();
    }

    /// <summary>
    /// Copies the product's default unit, unit price and tax rate into the entry fields and leaves
    /// the quantity alone. "0.##" drops trailing zeros: 1500.00 shows as "1500" and 8.50 shows as
    /// "8.5".
    /// </summary>
    private void ProductComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProductComboBox.SelectedItem is not Product product)
        {
            return;
        }

        UnitTextBox.Text = product.Unit;
        UnitPriceTextBox.Text = product.UnitPrice.ToString("0.##");
        TaxRateTextBox.Text = product.TaxRate.ToString("0.##");
    }

    /// <summary>
    /// Loads the clicked row into the entry fields and puts the add button into update mode. A
    /// selection cleared to null returns early, so clearing the selection in code does not reload
    /// the fields.
    /// </summary>
    private void DetailDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DetailDataGrid.SelectedItem is not EstimateDetailRow selectedRow)
        {
            return;
        }

        editingDetailRow = selectedRow;

        // A ProductId of 0, or an id no longer in the list, gives null here and empties the
        // product box. AddDetail_Click then refuses to update until a product is picked.
        var product = ProductComboBox.Items.OfType<Product>()
            .FirstOrDefault(x => x.Id == selectedRow.ProductId);

        // Setting the product fires ProductComboBox_SelectionChanged, which fills in the product's
        // defaults. The lines below run after it and overwrite those defaults, so the row's own
        // unit, price and rate are what the user sees.
        ProductComboBox.SelectedItem = product;

        QuantityTextBox.Text = selectedRow.Quantity.ToString("0.##");
        UnitTextBox.Text = selectedRow.Unit;
        UnitPriceTextBox.Text = selectedRow.UnitPrice.ToString("0.##");
        TaxRateTextBox.Text = selectedRow.TaxRate.ToString("0.##");

        AddDetailButton.Content = "明細更新";
    }


    /// <summary>
    /// Validates the entry fields in a fixed order and stops at the first failure with a message.
    /// It then computes the amount and either replaces the row under edit or appends a new row.
    /// Finally it recomputes the totals and resets the fields for the next line.
    /// </summary>
    private void AddDetail_Click(object sender, RoutedEventArgs e)
    {
        if (ProductComboBox.SelectedItem is not Product product)
        {
            MessageBox.Show(
                "品目を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        // decimal.TryParse uses the current culture's number format. Only the quantity has a range
        // check (greater than 0). Unit price and tax rate accept any value that parses, including
        // zero or negative.
        if (!decimal.TryParse(QuantityTextBox.Text, out var quantity))
        {
            MessageBox.Show(
                "数量を正しく入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        if (quantity <= 0)
        {
            MessageBox.Show(
                "数量は0より大きい値を入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        if (!decimal.TryParse(UnitPriceTextBox.Text, out var unitPrice))
        {
            MessageBox.Show(
                "単価を正しく入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        if (!decimal.TryParse(TaxRateTextBox.Text, out var taxRate))
        {
            MessageBox.Show(
                "税率を正しく入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        // The amount is rounded to whole yen, with halves going away from zero. For example, 3 ×
        // 333.5 = 1000.5 becomes 1001, and 2.5 × 99 = 247.5 becomes 248.
        var amount = Math.Round(
            quantity * unitPrice,
            0,
            MidpointRounding.AwayFromZero
        );

        // Assigning a new object at the same index keeps the line's position and makes the
        // ObservableCollection raise a replace notification, so the grid shows the new values.
        // Description always comes from the currently selected product's name.
        if (editingDetailRow != null)
        {
            var index = detailRows.IndexOf(editingDetailRow);

            // If the row is no longer in the collection, nothing is replaced, but update mode
            // still ends below.
            if (index >= 0)
            {
                detailRows[index] = new EstimateDetailRow
                {
                    ProductId = product.Id,
                    Description = product.ProductName,
                    Quantity = quantity,
                    Unit = UnitTextBox.Text.Trim(),
                    UnitPrice = unitPrice,
                    TaxRate = taxRate,
                    Amount = amount
                };
            }

            editingDetailRow = null;
            // Clearing the selection fires DetailDataGrid_SelectionChanged with null, which
            // returns at once, so the reset below is not undone.
            DetailDataGrid.SelectedItem = null;

            AddDetailButton.Content = "明細追加";
        }
        else
        {
            detailRows.Add(new EstimateDetailRow
            {
                ProductId = product.Id,
                Description = product.ProductName,
                Quantity = quantity,
                Unit = UnitTextBox.Text.Trim(),
                UnitPrice = unitPrice,
                TaxRate = taxRate,
                Amount = amount
            });
        }

        UpdateTotals();

        // Resets the fields for the next line, with 1 as the default quantity and 10 as the
        // default tax rate. Clearing the product fires its handler, which returns early on null
        // and so leaves the cleared fields empty.
        ProductComboBox.SelectedItem = null;
        QuantityTextBox.Text = "1";
        UnitTextBox.Text = "";
        UnitPriceTextBox.Text = "";
        TaxRateTextBox.Text = "10";
    }



    /// <summary>
    /// Removes the selected grid row. If that row was loaded for editing, it also leaves update
    /// mode, so the next click on the add button appends a new row instead of looking for a row
    /// that is gone.
    /// </summary>
    private void DeleteDetail_Click(object sender, RoutedEventArgs e)
    {
        if (DetailDataGrid.SelectedItem is not EstimateDetailRow detailRow)
        {
            MessageBox.Show(
                "削除する明細を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        detailRows.Remove(detailRow);

        if (editingDetailRow == detailRow)
        {
            editingDetailRow = null;
            AddDetailButton.Content = "明細追加";
        }

        // The entry fields keep the removed row's values. Only the selection and the button mode
        // are reset.
        DetailDataGrid.SelectedItem = null;

        UpdateTotals();
    }



    /// <summary>
    /// The subtotal is the sum of the row amounts. The tax is rounded to whole yen for each row and
    /// then summed, not computed once on the subtotal. For example, two rows of 1,005 at 10% give
    /// 100.5 → 101 each, so the tax is 202, whereas 10% of 2,010 would be 201. Save_Click and
    /// CreateEstimatePrintDocument repeat this formula, and all three must change together for the
    /// screen, the stored record and the printout to agree.
    /// </summary>
    private void UpdateTotals()
    {
        var subtotal = detailRows.Sum(x => x.Amount);

        var taxAmount = detailRows.Sum(x =>
            Math.Round(
                x.Amount * x.TaxRate / 100m,
                0,
                MidpointRounding.AwayFromZero
            )
        );

        var total = subtotal + taxAmount;

        // N0 adds group separators and no decimals in the current culture. For example, 1234567
        // shows as "1,234,567 円".
        SubtotalTextBlock.Text = $"{subtotal:N0} 円";
        TaxTextBlock.Text = $"{taxAmount:N0} 円";
        TotalTextBlock.Text = $"{total:N0} 円";
    }




    /// <summary>
    /// Checks, in order: a customer, an issue date, at least one row, a non-blank number, and
    /// stored company settings. Only if all pass does it build the document and write it through
    /// DataService.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (CustomerComboBox.SelectedItem is not Customer customer)
        {
            MessageBox.Show(
                "取引先を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        if (IssueDatePicker.SelectedDate == null)
        {
            MessageBox.Show(
                "発行日を入力してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        if (detailRows.Count == 0)
        {
            MessageBox.Show(
                "見積明細を1件以上追加してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        if (string.IsNullOrWhiteSpace(DocumentNumberTextBox.Text))
        {
            MessageBox.Show(
                "見積番号がありません。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        // Company settings are read at save time because their values are copied into the document
        // as issuer fields.
        var company = DataService.LoadCompanySettings();

        if (company == null)
        {
            MessageBox.Show(
                "自社情報が登録されていません。\n先に自社情報を登録してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            return;
        }

        // The totals are recomputed from the rows rather than parsed back from the text blocks,
        // using the same per-row tax rounding as UpdateTotals.
        var subtotal = detailRows.Sum(x => x.Amount);
        var taxAmount = detailRows.Sum(x =>
            Math.Round(
                x.Amount * x.TaxRate / 100m,
                0,
                MidpointRounding.AwayFromZero
            )
        );
        var total = subtotal + taxAmount;

        // Id 0 marks a new record. Customer and issuer details are copied into the document with
        // nulls turned into empty strings. The stored estimate therefore keeps the values as they
        // were at this save, even if the customer or company settings change later. The payment
        // terms also come from the customer.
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
            TaxAmount = taxAmount,
            TotalAmount = total,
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
            IssuerInvoiceRegistrationNumber = company.InvoiceRegistrationNumber ?? "",
            IssuerBankName = company.BankName ?? "",
            IssuerBankBranchName = company.BankBranchName ?? "",
            IssuerBankAccountType = company.BankAccountType ?? "",
            IssuerBankAccountNumber = company.BankAccountNumber ?? "",
            IssuerBankAccountHolder = company.BankAccountHolder ?? "",
        };

        // Each grid row becomes one detail, in grid order, with an empty note.
        foreach (var detailRow in detailRows)
        {
            document.Details.Add(new SalesDocumentDetail
            {
                ProductId = detailRow.ProductId,
                Description = detailRow.Description,
                Quantity = detailRow.Quantity,
                Unit = detailRow.Unit,
                UnitPrice = detailRow.UnitPrice,
                TaxRate = detailRow.TaxRate,
                Amount = detailRow.Amount,
                Note = ""
            });
        }

        // Any exception from DataService is shown in a message box. The window stays open with all
        // entries intact, so the user can retry.
        try
        {
            if (editingDocumentId != null)
            {
                DataService.UpdateEstimate(document);
                MessageBox.Show(
                    "見積書を更新しました。\n\n見積番号：" + document.DocumentNumber,
                    "更新完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            else
            {
                // The returned id switches later saves to UpdateEstimate. If SaveEstimate throws,
                // the assignment never happens and the estimate is still treated as new.
                editingDocumentId = DataService.SaveEstimate(document);
                MessageBox.Show(
                    "見積書を保存しました。\n\n見積番号：" + document.DocumentNumber,
                    "保存完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "見積書の保存中にエラーが発生しました。\n\n" + ex.Message,
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }



    /// <summary>
    /// 見積書の印刷メインメソッド
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same checks as Save_Click except the number check, and the estimate does not
        // have to be saved first. The printout is built from the current on-screen values, not
        // from the stored record.
        if (CustomerComboBox.SelectedItem is not Customer customer)
        {
            MessageBox.Show("取引先を選択してください。", "確認", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (IssueDatePicker.SelectedDate == null)
        {
            MessageBox.Show("発行日を入力してください。", "確認", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (detailRows.Count == 0)
        {
            MessageBox.Show("見積明細を1件以上追加してください。", "確認", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var company = DataService.LoadCompanySettings();
        if (company == null)
        {
            MessageBox.Show("自社情報が登録されていません。\n先に自社情報を登録してください。", "確認", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The document is built before the dialog opens, so an error while building it, such
            // as an unreadable logo file, goes to the catch below. If the user cancels the dialog,
            // nothing is printed.
            var document = CreateEstimatePrintDocument(customer, company);

            System.Windows.Controls.PrintDialog dialog = new System.Windows.Controls.PrintDialog();

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The page size is taken from the printable area of the printer chosen in the dialog.
            // The padding and ColumnWidth are set here again alongside it. An infinite ColumnWidth
            // keeps the FlowDocument in a single column across the page instead of splitting the
            // content into several columns on a wide page.
            document.PageWidth = dialog.PrintableAreaWidth;
            document.PageHeight = dialog.PrintableAreaHeight;
            document.PagePadding = new Thickness(45);
            document.ColumnWidth = double.PositiveInfinity;

            // FlowDocument implements IDocumentPaginatorSource, and its paginator splits the
            // content into pages of the size set above. The second argument is the job description
            // shown in the print queue.
            System.Windows.Documents.IDocumentPaginatorSource paginatorSource = document;

            dialog.PrintDocument(
                paginatorSource.DocumentPaginator,
                "見積書 " + DocumentNumberTextBox.Text.Trim()
            );
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "印刷処理中にエラーが発生しました。\n\n" + ex.Message,
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }


    /// <summary>
    /// 見積書の印刷用ドキュメント作成
    /// </summary>
    private FlowDocument CreateEstimatePrintDocument(Customer customer, CompanySettings company)
    {
        // Adds blocks in printed order: title, a header table with the customer on the left and
        // the issuer on the right, subject, the amount with tax, the detail table, the totals
        // table and notes. It reads several controls directly, so it only works while the window's
        // fields hold the estimate.
        FlowDocument document = new FlowDocument();

        document.FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI");
        document.FontSize = 11;
        document.PagePadding = new Thickness(45);
        document.ColumnWidth = double.PositiveInfinity;

        /* ===============================
           タイトル
           =============================== */

        Paragraph titleParagraph = new Paragraph(new Run("御 見 積 書"));
        titleParagraph.FontSize = 24;
        titleParagraph.FontWeight = System.Windows.FontWeights.Bold;
        titleParagraph.TextAlignment = TextAlignment.Center;
        titleParagraph.Margin = new Thickness(0, 0, 0, 25);
        document.Blocks.Add(titleParagraph);

        /* ===============================
           上段：取引先（左）＋発行元（右）
           =============================== */

        Table topTable = new Table();
        // CellSpacing 0 lets neighbouring cells meet without gaps. The two star columns in the
        // ratio 1.24 : 0.76 give the customer about 62% of the width and the issuer about 38%.
        topTable.CellSpacing = 0;

        topTable.Columns.Add(new TableColumn
        {
            Width = new GridLength(1.24, GridUnitType.Star)
        });
        topTable.Columns.Add(new TableColumn
        {
            Width = new GridLength(0.76, GridUnitType.Star)
        });

        TableRowGroup topTableGroup = new TableRowGroup();

        TableRow topTableRow = new TableRow();

        /* --- 左：取引先名 --- */
        string customerCompany = customer.CompanyName ?? "";
        string customerDepartment = customer.DepartmentName ?? "";
        string customerContact = customer.ContactName ?? "";
        string customerHonorific = customer.Honorific ?? "";

        // Builds up to three lines: the company, then the department if present, then the contact
        // followed by the honorific. When the honorific is blank, a default honorific is used
        // instead, so the contact line always has one.
        string customerText = customerCompany;
        if (!string.IsNullOrWhiteSpace(customerDepartment))
        {
            customerText += "\n" + customerDepartment;
        }
        if (!string.IsNullOrWhiteSpace(customerContact))
        {
            customerText += "\n" + customerContact + (string.IsNullOrWhiteSpace(customerHonorific) ? " 様" : " " + customerHonorific);
        }

        Paragraph customerParagraph = new Paragraph(new Run(customerText));
        customerParagraph.FontSize = 14;
        customerParagraph.FontWeight = FontWeights.Bold;
        TableCell customerCell = new TableCell(customerParagraph);
        customerCell.Padding = new Thickness(0, 0, 20, 10);

        /* --- 右：発行元（単一TableCell内でインライン型Tableで完全制御） --- */

        Paragraph metaParagraph = new Paragraph();
        // Right-aligns the estimate number and the issue date in yyyy/MM/dd format.
        // SelectedDate.Value throws if no date is selected, so callers must check it first, as
        // Print_Click does.
        metaParagraph.TextAlignment = TextAlignment.Right;
        metaParagraph.Inlines.Add(
            new Run(
                "見積番号：" + DocumentNumberTextBox.Text.Trim() + "\n" +
                "発行日：" + IssueDatePicker.SelectedDate.Value.ToString("yyyy/MM/dd")
            )
        );

        // The issuer details are a one-column table nested in the header cell. Each line gets its
        // own row, so each can have its own alignment and zero padding.
        Table issuerTable = new Table();
        issuerTable.CellSpacing = 0;
        issuerTable.Margin = new Thickness(0, 12, 0, 0);
        issuerTable.Columns.Add(new TableColumn
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        TableRowGroup issuerGroup = new TableRowGroup();

        // ロゴ画像（ある場合のみ表示）
        string logoFilePath = GetCompanyLogoPath();

        // GetCompanyLogoPath returns null when there is no logo file, and IsNullOrWhiteSpace
        // covers that case, so no image row is added.
        if (!string.IsNullOrWhiteSpace(logoFilePath))
        {
            BitmapImage logoBitmapImage = LoadPrintBitmapImage(logoFilePath);

            Image logoImage = new Image();
            logoImage.Source = logoBitmapImage;
            // Stretch.Uniform fits the logo inside the fixed 150 × 55 box and keeps its aspect
            // ratio.
            logoImage.Width = 150;
            logoImage.Height = 55;
            logoImage.Stretch = System.Windows.Media.Stretch.Uniform;
            logoImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            BlockUIContainer logoBlock = new BlockUIContainer(logoImage);
            logoBlock.TextAlignment = TextAlignment.Left;

            TableRow logoRow = new TableRow();
            TableCell logoCell = new TableCell(logoBlock);
            logoCell.Padding = new Thickness(0, 0, 0, 4);
            logoRow.Cells.Add(logoCell);
            issuerGroup.Rows.Add(logoRow);
        }

        Paragraph companyParagraph = new Paragraph(
            new Run(company.CompanyName ?? "")
        );
        companyParagraph.FontSize = 18;
        companyParagraph.FontWeight = System.Windows.FontWeights.Bold;
        companyParagraph.TextAlignment = TextAlignment.Left;
        companyParagraph.Margin = new Thickness(0, 0, 0, 2);

        TableRow companyRow = new TableRow();
        TableCell companyCell = new TableCell(companyParagraph);
        companyCell.Padding = new Thickness(0);
        companyRow.Cells.Add(companyCell);
        issuerGroup.Rows.Add(companyRow);

        // Each optional issuer line is added only when its field is non-blank, so missing data
        // leaves no empty rows.
        if (!string.IsNullOrWhiteSpace(company.PostalCode))
        {
            Paragraph p = new Paragraph(new Run("〒" + company.PostalCode));
            p.TextAlignment = TextAlignment.Right;
            p.Margin = new Thickness(0);

            TableRow r = new TableRow();
            TableCell c = new TableCell(p);
            c.Padding = new Thickness(0);
            r.Cells.Add(c);
            issuerGroup.Rows.Add(r);
        }

        if (!string.IsNullOrWhiteSpace(company.Address))
        {
            Paragraph p = new Paragraph(new Run(company.Address));
            p.TextAlignment = TextAlignment.Left;
            p.Margin = new Thickness(0);

            TableRow r = new TableRow();
            TableCell c = new TableCell(p);
            c.Padding = new Thickness(0);
            r.Cells.Add(c);
            issuerGroup.Rows.Add(r);
        }

        if (!string.IsNullOrWhiteSpace(company.Address2))
        {
            Paragraph p = new Paragraph(new Run(company.Address2));
            p.TextAlignment = TextAlignment.Right;
            p.Margin = new Thickness(0);

            TableRow r = new TableRow();
            TableCell c = new TableCell(p);
            c.Padding = new Thickness(0);
            r.Cells.Add(c);
            issuerGroup.Rows.Add(r);
        }

        // Builds one contact line. With only a phone it is "TEL：…", with only a fax "FAX：…", and
        // with both the two parts are joined by two spaces.
        if (!string.IsNullOrWhiteSpace(company.Phone) || !string.IsNullOrWhiteSpace(company.Fax))
        {
            string contact = "";

            if (!string.IsNullOrWhiteSpace(company.Phone))
            {
                contact = "TEL：" + company.Phone;
            }

            if (!string.IsNullOrWhiteSpace(company.Fax))
            {
                if (!string.IsNullOrWhiteSpace(contact))
                {
                    contact += "  ";
                }

                contact += "FAX：" + company.Fax;
            }

            Paragraph contactParagraph = new Paragraph(new Run(contact));
            contactParagraph.TextAlignment = TextAlignment.Right;
            contactParagraph.Margin = new Thickness(0);

            TableRow r = new TableRow();
            TableCell c = new TableCell(contactParagraph);
            c.Padding = new Thickness(0);
            r.Cells.Add(c);
            issuerGroup.Rows.Add(r);
        }


        if (!string.IsNullOrWhiteSpace(company.InvoiceRegistrationNumber))
        {
            Paragraph invoiceParagraph = new Paragraph(new Run("登録番号：" + company.InvoiceRegistrationNumber));
            invoiceParagraph.TextAlignment = TextAlignment.Left;
            invoiceParagraph.Margin = new Thickness(0);

            TableRow invoiceRow = new TableRow();
            TableCell invoiceCell = new TableCell(invoiceParagraph);
            invoiceCell.Padding = new Thickness(0);
            invoiceRow.Cells.Add(invoiceCell);
            issuerGroup.Rows.Add(invoiceRow);
        }

        issuerTable.RowGroups.Add(issuerGroup);

        // The number and date paragraph sits above the issuer table in the same cell. The left
        // padding of 20 keeps it apart from the customer column.
        TableCell issuerCell = new TableCell();
        issuerCell.Blocks.Add(metaParagraph);
        issuerCell.Blocks.Add(issuerTable);
        issuerCell.Padding = new Thickness(20, 0, 0, 10);

        topTableRow.Cells.Add(customerCell);
        topTableRow.Cells.Add(issuerCell);

        topTableGroup.Rows.Add(topTableRow);

        topTable.RowGroups.Add(topTableGroup);
        document.Blocks.Add(topTable);


        /* ===============================
           件名
           =============================== */

        if (!string.IsNullOrWhiteSpace(SubjectTextBox.Text))
        {
            // Printed only when a subject was entered.
            Paragraph subject = new Paragraph();
            subject.Margin = new Thickness(0, 15, 0, 8);

            subject.Inlines.Add(new Bold(new Run("件名：")));
            subject.Inlines.Add(new Run(SubjectTextBox.Text.Trim()));

            document.Blocks.Add(subject);
        }


        /* ===============================
           計算
           =============================== */

        decimal subtotal = detailRows.Sum(x => x.Amount);

        // Same per-row tax rounding as UpdateTotals, so the printed tax and total match the
        // figures on screen.
        decimal taxAmount = detailRows.Sum(x =>
            Math.Round(
                x.Amount * x.TaxRate / 100m,
                0,
                MidpointRounding.AwayFromZero
            )
        );

        decimal total = subtotal + taxAmount;


        /* ===============================
           御見積金額
           =============================== */

        Paragraph estimateTotal = new Paragraph();
        estimateTotal.Margin = new Thickness(0, 5, 0, 18);
        estimateTotal.FontSize = 16;
        estimateTotal.FontWeight = System.Windows.FontWeights.Bold;

        // The headline amount is the total including tax, with grouping and no decimals.
        estimateTotal.Inlines.Add(
            new Run(
                "御見積金額　￥" +
                total.ToString("N0") +
                "（税込）"
            )
        );

        document.Blocks.Add(estimateTotal);


        /* ===============================
           明細テーブル
           =============================== */

        Table table = new Table();
        table.CellSpacing = 0;

        // Six star columns with weights 3, 0.8, 0.8, 1.2, 0.8 and 1.3, which sum to 7.9. The name
        // column gets about 38% of the width. The cells added to each row below must follow this
        // column order.
        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(3, GridUnitType.Star)
        });

        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(0.8, GridUnitType.Star)
        });

        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(0.8, GridUnitType.Star)
        });

        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(1.2, GridUnitType.Star)
        });

        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(0.8, GridUnitType.Star)
        });

        table.Columns.Add(new TableColumn
        {
            Width = new GridLength(1.3, GridUnitType.Star)
        });

        TableRowGroup group = new TableRowGroup();

        TableRow headerRow = new TableRow();

        // The header cells are bold and centred. Their order matches the six columns defined
        // above.
        AddPrintCell(
            headerRow,
            "品名",
            true,
            TextAlignment.Center
        );

        AddPrintCell(
            headerRow,
            "数量",
            true,
            TextAlignment.Center
        );

        AddPrintCell(
            headerRow,
            "単位",
            true,
            TextAlignment.Center
        );

        AddPrintCell(
            headerRow,
            "単価",
            true,
            TextAlignment.Center
        );

        AddPrintCell(
            headerRow,
            "税率",
            true,
            TextAlignment.Center
        );

        AddPrintCell(
            headerRow,
            "金額",
            true,
            TextAlignment.Center
        );

        group.Rows.Add(headerRow);


        // One table row per grid row. The quantity uses "0.##", so 2.50 prints as "2.5". The unit
        // price and amount use N0 and print without decimals. The tax rate prints as, for example,
        // "10%" or "8.5%".
        foreach (var row in detailRows)
        {
            TableRow tableRow = new TableRow();

            AddPrintCell(
                tableRow,
                row.Description,
                false,
                TextAlignment.Left
            );

            AddPrintCell(
                tableRow,
                row.Quantity.ToString("0.##"),
                false,
                TextAlignment.Right
            );

            AddPrintCell(
                tableRow,
                row.Unit,
                false,
                TextAlignment.Center
            );

            AddPrintCell(
                tableRow,
                row.UnitPrice.ToString("N0"),
                false,
                TextAlignment.Right
            );

            AddPrintCell(
                tableRow,
                row.TaxRate.ToString("0.##") + "%",
                false,
                TextAlignment.Right
            );

            AddPrintCell(
                tableRow,
                row.Amount.ToString("N0"),
                false,
                TextAlignment.Right
            );

            group.Rows.Add(tableRow);
        }

        table.RowGroups.Add(group);

        document.Blocks.Add(table);


        /* ===============================
           集計
           =============================== */

        Table totalTable = new Table();
        // Three columns in the ratio 4 : 1.5 : 1.5. The blank first cell of each row pushes the
        // labels and values into the right-hand 3/7 of the width. That blank cell still gets a
        // border, because AddPrintCell always sets one.
        totalTable.CellSpacing = 0;
        totalTable.Margin = new Thickness(0, 15, 0, 15);

        totalTable.Columns.Add(new TableColumn
        {
            Width = new GridLength(4, GridUnitType.Star)
        });

        totalTable.Columns.Add(new TableColumn
        {
            Width = new GridLength(1.5, GridUnitType.Star)
        });

        totalTable.Columns.Add(new TableColumn
        {
            Width = new GridLength(1.5, GridUnitType.Star)
        });

        TableRowGroup totalGroup = new TableRowGroup();

        TableRow subtotalRow = new TableRow();
        AddPrintCell(subtotalRow, "", false, TextAlignment.Left);
        AddPrintCell(subtotalRow, "小計", true, TextAlignment.Right);
        AddPrintCell(subtotalRow, subtotal.ToString("N0") + " 円", false, TextAlignment.Right);
        totalGroup.Rows.Add(subtotalRow);

        TableRow taxRow = new TableRow();
        AddPrintCell(taxRow, "", false, TextAlignment.Left);
        AddPrintCell(taxRow, "消費税", true, TextAlignment.Right);
        AddPrintCell(taxRow, taxAmount.ToString("N0") + " 円", false, TextAlignment.Right);
        totalGroup.Rows.Add(taxRow);

        TableRow grandRow = new TableRow();
        AddPrintCell(grandRow, "", false, TextAlignment.Left);
        AddPrintCell(grandRow, "合計", true, TextAlignment.Right);
        // For the grand total both the label and the value are bold. The subtotal and tax rows
        // bold only the label.
        AddPrintCell(grandRow, total.ToString("N0") + " 円", true, TextAlignment.Right);
        totalGroup.Rows.Add(grandRow);

        totalTable.RowGroups.Add(totalGroup);

        document.Blocks.Add(totalTable);


        /* ===============================
           備考
           =============================== */

        if (!string.IsNullOrWhiteSpace(NoteTextBox.Text))
        {
            // Printed only when notes were entered: a bold heading, then the trimmed text in a
            // grey bordered box.
            Paragraph noteTitle = new Paragraph(
                new Bold(new Run("備考"))
            );

            noteTitle.Margin = new Thickness(0, 10, 0, 3);

            document.Blocks.Add(noteTitle);


            Paragraph noteBody = new Paragraph(
                new Run(NoteTextBox.Text.Trim())
            );

            noteBody.BorderBrush =
                System.Windows.Media.Brushes.Gray;

            noteBody.BorderThickness = new Thickness(1);

            noteBody.Padding = new Thickness(8);

            // A fixed line height keeps line spacing even when the notes run over several lines.
            noteBody.LineHeight = 18;

            document.Blocks.Add(noteBody);
        }


        // The page size set here is replaced by Print_Click once the printer is chosen.
        return document;
    }

    /// <summary>
    /// The logo is looked up under LocalApplicationData/RalrofenBusiness/CompanyLogo. Returns the
    /// first existing file in the order png, jpg, jpeg, or null when none exists.
    /// </summary>
    private string GetCompanyLogoPath()
    {
        // The folder sits under the current user's local application data.
        string folderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalrofenBusiness",
            "CompanyLogo"
        );

        string[] candidates =
        {
        "CompanyLogo.png",
        "CompanyLogo.jpg",
        "CompanyLogo.jpeg"
    };

        foreach (string fileName in candidates)
        {
            // When several candidates exist, the first in the list is used, so a png takes
            // precedence over a jpg.
            string filePath = Path.Combine(folderPath, fileName);

            if (File.Exists(filePath))
            {
                return filePath;
            }
        }

        return null;
    }

    /// <summary>
    /// BitmapCacheOption.OnLoad reads the whole image into memory during EndInit, so the file is
    /// not held open once the image has loaded. Freeze makes the bitmap read-only and usable from
    /// other threads. A file that cannot be decoded throws here, and Print_Click's catch reports
    /// it.
    /// </summary>
    private BitmapImage LoadPrintBitmapImage(string filePath)
    {
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(filePath, UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        return image;
    }


    /// <summary>
    /// 印刷用セル追加
    /// </summary>
    private void AddPrintCell(
        TableRow row,
        string text,
        bool bold,
        TextAlignment alignment)
    {
        // A null text prints as an empty cell. Every cell gets the same thin grey border and a
        // padding of 5, so the header, detail and totals tables look alike, and with CellSpacing 0
        // the borders of neighbouring cells meet.
        Paragraph p = new Paragraph(new Run(text ?? ""));
        p.Margin = new Thickness(0);
        p.TextAlignment = alignment;

        if (bold)
        {
            p.FontWeight = System.Windows.FontWeights.Bold;
        }

        TableCell cell = new TableCell(p);
        cell.BorderBrush = System.Windows.Media.Brushes.Gray;
        cell.BorderThickness = new Thickness(0.5);
        cell.Padding = new Thickness(5);

        row.Cells.Add(cell);
    }



    /// <summary>
    /// Closes the window without saving and without asking for confirmation. Unsaved changes are
    /// discarded.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
