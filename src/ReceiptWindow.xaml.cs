/*
 * A WPF window that builds a receipt from a chosen customer, an optional payment and an optional
 * invoice, then saves it through DataService or prints it as a FlowDocument. One constructor opens
 * a blank receipt, one loads a stored receipt for editing, and one prefills the form from a
 * payment or an invoice. Customers, payments and invoices are loaded once into lists. Choosing a
 * customer filters the payment and invoice lists, and choosing a payment or invoice copies its
 * amount. Save and print both read the form through CreateReceiptFromScreen. The selection
 * handlers do nothing until the window has loaded, so the selections made by the constructors
 * don't cascade.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelviVex
{
    public partial class ReceiptWindow : Window
    {
        /// <summary>
        /// Null while the receipt is new. It holds the stored id when the window is editing a
        /// receipt or after the first successful save, which makes later saves update that record
        /// and stops the receipt number from being regenerated when the date changes.
        /// </summary>
        private long? editingReceiptId = null;

        /// <summary>
        /// Lists that are filled once in InitializeWindow and searched by id for every lookup on
        /// screen. Records added elsewhere after the window opens are not seen here, except
        /// customers, which NewCustomerButton_Click reloads.
        /// </summary>
        private List<Customer> customers = new();
        private List<PaymentRecord> payments = new();
        private List<SalesDocument> invoices = new();

        /// <summary>
        /// Opens a blank new receipt with today's date, the next receipt number for today and
        /// unfiltered payment and invoice lists.
        /// </summary>
        public ReceiptWindow()
        {
            InitializeComponent();
            InitializeWindow();
        }

        /// <summary>
        /// LoadReceipt must run after InitializeWindow, because it overwrites the default number,
        /// date and description, and it needs the loaded lists to make its selections.
        /// </summary>
        public ReceiptWindow(long receiptId)
        {
            InitializeComponent();

            editingReceiptId = receiptId;

            InitializeWindow();
            LoadReceipt(receiptId);
        }

        /// <summary>
        /// Any source type other than Payment is treated as an invoice id. An id that isn't found
        /// in the loaded lists leaves the form as a blank new receipt.
        /// </summary>
        public ReceiptWindow(long sourceId, ReceiptSourceType sourceType)
        {
            InitializeComponent();

            InitializeWindow();

            if (sourceType == ReceiptSourceType.Payment)
            {
                SelectPayment(sourceId);
            }
            else
            {
                SelectInvoice(sourceId);
            }
        }

        /// <summary>
        /// The selection handlers are inactive while the constructor runs, so setting the date here
        /// doesn't trigger renumbering. The number is fetched explicitly on the next lines instead.
        /// </summary>
        private void InitializeWindow()
        {
            IssueDatePicker.SelectedDate = DateTime.Today;

            LoadCustomers();
            LoadPayments();
            LoadInvoices();

            ReceiptNumberTextBox.Text =
                DataService.GetNextReceiptNumber(DateTime.Today);

            DescriptionTextBox.Text = "お品代として";

            // With no customer chosen yet, both lists show every loaded record after their leading
            // "none" entry.
            RefreshPaymentComboBox();
            RefreshInvoiceComboBox();
        }

        private void LoadCustomers()
        {
            customers = DataService.LoadCustomers();
            CustomerComboBox.ItemsSource = customers;
        }

        private void LoadPayments()
        {
            payments = DataService.LoadPayments();
        }

        private void LoadInvoices()
        {
            invoices = DataService.LoadInvoices();
        }

        /// <summary>
        /// Rebuilds the payment list from scratch. The first entry has a null PaymentId and stands
        /// for "no payment". A customer id keeps only that customer's payments, and null keeps all
        /// of them. Each label joins number, date and amount with ideographic spaces. For example,
        /// an amount of 12500 shows as "12,500円" in a culture that groups digits with commas.
        /// </summary>
        private void RefreshPaymentComboBox(long? customerId = null)
        {
            var items = new List<PaymentChoice>();

            items.Add(new PaymentChoice
            {
                PaymentId = null,
                DisplayText = "入金を指定しない"
            });

            IEnumerable<PaymentRecord> filtered = payments;

            if (customerId.HasValue)
            {
                filtered = payments.Where(x =>
                    x.CustomerId == customerId.Value);
            }

            foreach (var payment in filtered)
            {
                items.Add(new PaymentChoice
                {
                    PaymentId = payment.Id,
                    DisplayText =
                        $"{payment.PaymentNumber}　" +
                        $"{payment.PaymentDate:yyyy/MM/dd}　" +
                        $"{payment.Amount:N0}円"
                });
            }

            PaymentComboBox.ItemsSource = items;
            PaymentComboBox.DisplayMemberPath = "DisplayText";
            // Resetting to the "none" entry discards any earlier payment choice. Once the window
            // has loaded, this raises PaymentComboBox_SelectionChanged, which returns at once for
            // a null id, so the amount field is left alone.
            PaymentComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Works the same way as RefreshPaymentComboBox, but for invoices. The first entry has a
        /// null DocumentId, and each label shows the document number, issue date and total amount.
        /// </summary>
        private void RefreshInvoiceComboBox(long? customerId = null)
        {
            var items = new List<InvoiceChoice>();

            items.Add(new InvoiceChoice
            {
                DocumentId = null,
                DisplayText = "請求書を指定しない"
            });

            IEnumerable<SalesDocument> filtered = invoices;

            if (customerId.HasValue)
            {
                filtered = invoices.Where(x =>
                    x.CustomerId == customerId.Value);
            }

            foreach (var invoice in filtered)
            {
                items.Add(new InvoiceChoice
                {
                    DocumentId = invoice.Id,
                    DisplayText =
                        $"{invoice.DocumentNumber}　" +
                        $"{invoice.IssueDate:yyyy/MM/dd}　" +
                        $"{invoice.TotalAmount:N0}円"
                });
            }

            InvoiceComboBox.ItemsSource = items;
            InvoiceComboBox.DisplayMemberPath = "DisplayText";
            InvoiceComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Renumbers only new receipts, and only after load. A receipt being edited keeps its
        /// stored number. A cleared date falls back to today for numbering, although
        /// CreateReceiptFromScreen still refuses to build a receipt without a date.
        /// </summary>
        private void IssueDatePicker_SelectedDateChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
                return;

            if (editingReceiptId.HasValue)
                return;

            DateTime selected =
                IssueDatePicker.SelectedDate ?? DateTime.Today;

            ReceiptNumberTextBox.Text =
                DataService.GetNextReceiptNumber(selected);
        }

        /// <summary>
        /// Clearing the customer passes null, so both lists go back to showing every record. Either
        /// way both lists reset to "none".
        /// </summary>
        private void CustomerComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
                return;

            Customer? selectedCustomer =
                CustomerComboBox.SelectedItem as Customer;

            RefreshPaymentComboBox(selectedCustomer?.Id);
            RefreshInvoiceComboBox(selectedCustomer?.Id);
        }

        /// <summary>
        /// Picking the "none" entry changes nothing else. The amount and the invoice selection stay
        /// as they were.
        /// </summary>
        private void PaymentComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
                return;

            var choice =
                PaymentComboBox.SelectedItem as PaymentChoice;

            if (choice == null || !choice.PaymentId.HasValue)
                return;

            ApplyPayment(choice.PaymentId.Value);
        }

        private void InvoiceComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
                return;

            var choice =
                InvoiceComboBox.SelectedItem as InvoiceChoice;

            if (choice == null || !choice.DocumentId.HasValue)
                return;

            ApplyInvoice(choice.DocumentId.Value);
        }

        /// <summary>
        /// Used by the prefilling constructor before the window has loaded. No handler fires at
        /// that point, so each step is done by hand: select the customer, filter both lists to that
        /// customer, select the payment, then copy the payment's details through ApplyPayment.
        /// </summary>
        private void SelectPayment(long paymentId)
        {
            PaymentRecord? payment =
                payments.FirstOrDefault(x =>
                    x.Id == paymentId);

            if (payment == null)
                return;

            SelectCustomer(payment.CustomerId);

            RefreshPaymentComboBox(payment.CustomerId);
            RefreshInvoiceComboBox(payment.CustomerId);

            var choice = PaymentComboBox.Items
                .OfType<PaymentChoice>()
                .FirstOrDefault(x =>
                    x.PaymentId == paymentId);

            if (choice != null)
            {
                PaymentComboBox.SelectedItem = choice;
            }

            ApplyPayment(paymentId);
        }

        /// <summary>
        /// Same sequence as SelectPayment, but for an invoice: customer, filtered lists, invoice
        /// entry, then ApplyInvoice.
        /// </summary>
        private void SelectInvoice(long invoiceId)
        {
            SalesDocument? invoice =
                invoices.FirstOrDefault(x =>
                    x.Id == invoiceId);

            if (invoice == null)
                return;

            SelectCustomer(invoice.CustomerId);

            RefreshPaymentComboBox(invoice.CustomerId);
            RefreshInvoiceComboBox(invoice.CustomerId);

            var choice = InvoiceComboBox.Items
                .OfType<InvoiceChoice>()
                .FirstOrDefault(x =>
                    x.DocumentId == invoiceId);

            if (choice != null)
            {
                InvoiceComboBox.SelectedItem = choice;
            }

            ApplyInvoice(invoiceId);
        }

        /// <summary>
        /// A null id or an id that isn't in the customer list leaves the current selection
        /// unchanged. Once the window has loaded, choosing a different customer raises
        /// CustomerComboBox_SelectionChanged. Choosing the customer already selected raises
        /// nothing.
        /// </summary>
        private void SelectCustomer(long? customerId)
        {
            if (!customerId.HasValue)
                return;

            Customer? customer =
                customers.FirstOrDefault(x =>
                    x.Id == customerId.Value);

            if (customer != null)
            {
                CustomerComboBox.SelectedItem = customer;
            }
        }

        private void ApplyPayment(long paymentId)
        {
            PaymentRecord? payment =
                payments.FirstOrDefault(x =>
                    x.Id == paymentId);

            if (payment == null)
                return;

            // After load, this selection can change the customer. The customer handler then
            // rebuilds both lists and resets them to "none", so the payment is selected again.
            SelectCustomer(payment.CustomerId);

            // FirstOrDefault returns null when the payment isn't in the current list, for example
            // when the payment has no customer and the list is filtered to another customer.
            // Assigning that null clears the selection.
            PaymentComboBox.SelectedItem = PaymentComboBox.Items
                .OfType<PaymentChoice>()
                .FirstOrDefault(x => x.PaymentId == paymentId);

            // The format "0" writes the amount as a whole number with no group separators, so
            // 12500.00 becomes "12500". CreateReceiptFromScreen can parse that text back in any
            // culture.
            AmountTextBox.Text =
                payment.Amount.ToString(
                    "0",
                    CultureInfo.InvariantCulture);

            // The invoice list is rebuilt for the payment's customer, which resets it to "none".
            // The linked invoice is then selected if it appears in that list.
            if (payment.InvoiceDocumentId.HasValue)
            {
                RefreshInvoiceComboBox(payment.CustomerId);

                var invoiceChoice =
                    InvoiceComboBox.Items
                        .OfType<InvoiceChoice>()
                        .FirstOrDefault(x =>
                            x.DocumentId ==
                            payment.InvoiceDocumentId.Value);

                if (invoiceChoice != null)
                {
                    InvoiceComboBox.SelectedItem =
                        invoiceChoice;
                }
            }
        }

        /// <summary>
        /// Selects the invoice's customer and the invoice itself, then replaces the amount with the
        /// invoice total, written in the same whole-number form as in ApplyPayment.
        /// </summary>
        private void ApplyInvoice(long invoiceId)
        {
            SalesDocument? invoice =
                invoices.FirstOrDefault(x =>
                    x.Id == invoiceId);

            if (invoice == null)
                return;

            // A changed customer resets both lists to "none", so the invoice is selected again.
            SelectCustomer(invoice.CustomerId);

            InvoiceComboBox.SelectedItem = InvoiceComboBox.Items
                .OfType<InvoiceChoice>()
                .FirstOrDefault(x => x.DocumentId == invoiceId);

            AmountTextBox.Text =
                invoice.TotalAmount.ToString(
                    "0",
                    CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs inside the editing constructor before the window is shown, so none of the
        /// selections below trigger handlers. The stored amount is therefore kept and is not
        /// recomputed from the payment or invoice.
        /// </summary>
        private void LoadReceipt(long receiptId)
        {
            ReceiptRecord? receipt =
                DataService.LoadReceipt(receiptId);

            if (receipt == null)
            {
                MessageBox.Show(
                    "領収書が見つかりません。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Closing is deferred to the Loaded event so the caller can still show the window.
                // The window then closes as soon as it has loaded.
                Loaded += (sender, e) => Close();
                return;
            }

            ReceiptNumberTextBox.Text =
                receipt.ReceiptNumber;

            IssueDatePicker.SelectedDate =
                receipt.ReceiptDate;

            SelectCustomer(receipt.CustomerId);

            // Both lists are filtered to the receipt's customer before the stored links are looked
            // up in them.
            RefreshPaymentComboBox(receipt.CustomerId);
            RefreshInvoiceComboBox(receipt.CustomerId);

            if (receipt.PaymentId.HasValue)
            {
                var paymentChoice =
                    PaymentComboBox.Items
                        .OfType<PaymentChoice>()
                        .FirstOrDefault(x =>
                            x.PaymentId ==
                            receipt.PaymentId.Value);

                // If the stored payment isn't in the filtered list, the selection stays on "none",
                // and saving the receipt then stores no payment id.
                if (paymentChoice != null)
                {
                    PaymentComboBox.SelectedItem =
                        paymentChoice;
                }
            }

            if (receipt.InvoiceDocumentId.HasValue)
            {
                var invoiceChoice =
                    InvoiceComboBox.Items
                        .OfType<InvoiceChoice>()
                        .FirstOrDefault(x =>
                            x.DocumentId ==
                            receipt.InvoiceDocumentId.Value);

                // Same rule as for the payment. An invoice missing from the list leaves "none"
                // selected.
                if (invoiceChoice != null)
                {
                    InvoiceComboBox.SelectedItem =
                        invoiceChoice;
                }
            }

            AmountTextBox.Text =
                receipt.Amount.ToString(
                    "0",
                    CultureInfo.InvariantCulture);

            DescriptionTextBox.Text = receipt.Description;
            NoteTextBox.Text = receipt.Note;

            Title = "領収書編集";
        }

        /// <summary>
        /// Prints what is currently on screen, which may include unsaved edits, not the stored
        /// record. A validation failure stops before the print dialog opens.
        /// </summary>
        private void PrintButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            ReceiptRecord? receipt =
                CreateReceiptFromScreen();

            if (receipt == null)
                return;

            var printDialog = new PrintDialog();

            if (printDialog.ShowDialog() != true)
                return;

            FlowDocument doc =
                CreatePrintDocument(receipt);

            // The page is sized to the printer's printable area. The padding of 55 replaces the 45
            // set in CreatePrintDocument, and the infinite column width keeps the content in a
            // single column.
            doc.PageWidth =
                printDialog.PrintableAreaWidth;
            doc.PageHeight =
                printDialog.PrintableAreaHeight;
            doc.PagePadding = new Thickness(55);
            doc.ColumnWidth = double.PositiveInfinity;

            IDocumentPaginatorSource paginatorSource = doc;

            printDialog.PrintDocument(
                paginatorSource.DocumentPaginator,
                "領収書 " + receipt.ReceiptNumber);
        }

        /// <summary>
        /// Chooses where the tax breakdown comes from, in this order. First, the receipt's own
        /// invoice, if its total equals the receipt amount exactly. Next, the payment's linked
        /// invoice under the same condition. Last, when the payment has no invoice, the tax lines
        /// of its book entry. Otherwise the result is empty and no tax lines are printed. For
        /// example, a receipt of 5,000 against an invoice totalling 11,000 skips that invoice. Each
        /// record is read fresh through DataService, not from the window's lists.
        /// </summary>
        private List<ReceiptTaxSummary> GetReceiptTaxSummaries(
            ReceiptRecord receipt)
        {
            if (receipt.InvoiceDocumentId.HasValue)
            {
                SalesDocument? invoice =
                    DataService.LoadInvoice(
                        receipt.InvoiceDocumentId.Value);

                if (invoice != null &&
                    invoice.TotalAmount == receipt.Amount)
                {
                    return CreateInvoiceTaxSummaries(invoice);
                }
            }

            if (receipt.PaymentId.HasValue)
            {
                PaymentRecord? payment =
                    DataService.LoadPayment(
                        receipt.PaymentId.Value);

                if (payment != null)
                {
                    if (payment.InvoiceDocumentId.HasValue)
                    {
                        SalesDocument? invoice =
                            DataService.LoadInvoice(
                                payment.InvoiceDocumentId.Value);

                        if (invoice != null &&
                            invoice.TotalAmount == receipt.Amount)
                        {
                            return CreateInvoiceTaxSummaries(invoice);
                        }
                    }

                    // A payment that is linked to an invoice never falls back to its book entry,
                    // even when the invoice total didn't match.
                    if (!payment.InvoiceDocumentId.HasValue &&
                        payment.BookEntryId.HasValue)
                    {
                        List<BookEntryTaxDetail> details =
                            DataService.LoadBookEntryTaxDetails(
                                payment.BookEntryId.Value);

                        // Lines with no rate or with a gross amount of zero or less are dropped.
                        // The rest are grouped by rate, highest rate first, and the stored gross
                        // and tax amounts are summed as they are. For example, two 10% lines of
                        // 1100/100 and 2200/200 become one 10% line of 3300 with tax of 300.
                        return details
                            .Where(x =>
                                x.TaxRate.HasValue &&
                                x.GrossAmount > 0)
                            .GroupBy(x => x.TaxRate!.Value)
                            .OrderByDescending(x => x.Key)
                            .Select(group => new ReceiptTaxSummary
                            {
                                TaxRate = group.Key,
                                GrossAmount =
                                    group.Sum(x => x.GrossAmount),
                                TaxAmount =
                                    group.Sum(x => x.TaxAmount)
                            })
                            .ToList();
                    }
                }
            }

            return new List<ReceiptTaxSummary>();
        }

        /// <summary>
        /// Treats each invoice line's Amount as a net amount before tax and the rate as a
        /// percentage. Lines of zero are skipped, while negative lines stay in and reduce their
        /// group's net total. Tax is worked out once per rate on the group's total, not per line.
        /// </summary>
        private List<ReceiptTaxSummary> CreateInvoiceTaxSummaries(
            SalesDocument invoice)
        {
            return invoice.Details
                .Where(x => x.Amount != 0)
                .GroupBy(x => x.TaxRate)
                .OrderByDescending(x => x.Key)
                .Select(group =>
                {
                    decimal netAmount =
                        group.Sum(x => x.Amount);

                    // Tax is rounded to whole units with midpoints rounded away from zero. For
                    // example, 10% lines of 1234 and 1000 give a net of 2234 and a tax of 223.4,
                    // which rounds to 223, so the gross is 2457. A net of 1235 at 10% gives 123.5,
                    // which rounds to 124.
                    decimal taxAmount = Math.Round(
                        netAmount * group.Key / 100m,
                        0,
                        MidpointRounding.AwayFromZero);

                    return new ReceiptTaxSummary
                    {
                        TaxRate = group.Key,
                        GrossAmount = netAmount + taxAmount,
                        TaxAmount = taxAmount
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Builds the page from top to bottom: the title; a two-column header with the customer on
        /// the left and the receipt number, date and company block on the right; the amount in
        /// large type; the tax lines; the description; and the closing sentence.
        /// </summary>
        private FlowDocument CreatePrintDocument(
            ReceiptRecord receipt)
        {
            CompanySettings? companySettings =
                DataService.LoadCompanySettings();

            var doc = new FlowDocument
            {
                FontFamily =
                    new FontFamily("Yu Gothic UI"),
                FontSize = 11,
                PagePadding = new Thickness(45),
                ColumnWidth = double.PositiveInfinity
            };

            // The title's characters are separated by ideographic spaces to spread it across the
            // page.
            var titlePara = new Paragraph(new Run("領\u3000収\u3000書"))
            {
                FontSize = 26,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 25)
            };

            doc.Blocks.Add(titlePara);

            var headerTable = new Table
            {
                CellSpacing = 0
            };

            // The star widths split the header in a 1.24 to 0.76 ratio, so the customer column
            // takes 62% of the width and the issuer column takes 38%.
            headerTable.Columns.Add(new TableColumn
            {
                Width = new GridLength(1.24, GridUnitType.Star)
            });

            headerTable.Columns.Add(new TableColumn
            {
                Width = new GridLength(0.76, GridUnitType.Star)
            });

            var headerGroup = new TableRowGroup();

            var headerRow = new TableRow();

            var customerPara = new Paragraph(
                new Run($"{receipt.CustomerCompanyName}　御中"))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold
            };

            var customerCell = new TableCell(customerPara)
            {
                Padding = new Thickness(0, 0, 20, 10)
            };

            var issueInfoPara = new Paragraph
            {
                TextAlignment = TextAlignment.Right
            };

            // The "\n" inside a single Run puts the receipt number and the issue date on two
            // right-aligned lines.
            issueInfoPara.Inlines.Add(
                new Run(
                    $"領収書番号：{receipt.ReceiptNumber}\n" +
                    $"発行日：{receipt.ReceiptDate:yyyy/MM/dd}"));

            var headerRightTable = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0, 12, 0, 0)
            };

            headerRightTable.Columns.Add(
                new TableColumn
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });

            var headerRightGroup = new TableRowGroup();

            // Without company settings, the issuer table stays empty but is still added, and the
            // receipt number and date still print.
            if (companySettings != null)
            {
                // The logo is looked up only when company settings exist. It comes from a fixed
                // file location, not from the settings.
                string? logoPath = GetCompanyLogoPath();

                if (!string.IsNullOrWhiteSpace(logoPath))
                {
                    BitmapImage logoImage =
                        LoadPrintBitmapImage(logoPath);

                    // Uniform stretch fits the logo inside a 150 by 55 box and keeps its aspect
                    // ratio.
                    var logoContainer = new BlockUIContainer(
                        new System.Windows.Controls.Image
                        {
                            Source = logoImage,
                            Width = 150,
                            Height = 55,
                            Stretch = Stretch.Uniform,
                            HorizontalAlignment =
                                HorizontalAlignment.Left
                        })
                    {
                        TextAlignment =
                            TextAlignment.Left
                    };

                    var logoRow = new TableRow();

                    logoRow.Cells.Add(new TableCell(logoContainer)
                    {
                        Padding = new Thickness(0, 0, 0, 4)
                    });

                    headerRightGroup.Rows.Add(logoRow);
                }

                // The company name row is always added when settings exist, even if the name is
                // null, in which case it prints an empty line.
                var companyNamePara = new Paragraph(
                    new Run(
                        companySettings.CompanyName ?? ""))
                {
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 2)
                };

                var companyNameRow = new TableRow();

                companyNameRow.Cells.Add(
                    new TableCell(companyNamePara)
                    {
                        Padding = new Thickness(0)
                    });

                headerRightGroup.Rows.Add(companyNameRow);

                if (!string.IsNullOrWhiteSpace(
                        companySettings.PostalCode))
                {
                    var para =
                        new Paragraph(
                            new Run(
                                $"〒{companySettings.PostalCode}"))
                        {
                            TextAlignment =
                                TextAlignment.Right,
                            Margin = new Thickness(0)
                        };

                    var row = new TableRow();

                    row.Cells.Add(
                        new TableCell(para)
                        {
                            Padding = new Thickness(0)
                        });

                    headerRightGroup.Rows.Add(row);
                }

                if (!string.IsNullOrWhiteSpace(
                        companySettings.Address))
                {
                    var para =
                        new Paragraph(
                            new Run(companySettings.Address))
                        {
                            TextAlignment =
                                TextAlignment.Left,
                            Margin = new Thickness(0)
                        };

                    var row = new TableRow();

                    row.Cells.Add(
                        new TableCell(para)
                        {
                            Padding = new Thickness(0)
                        });

                    headerRightGroup.Rows.Add(row);
                }

                if (!string.IsNullOrWhiteSpace(
                        companySettings.Address2))
                {
                    var para = new Paragraph(
                        new Run(companySettings.Address2))
                    {
                        TextAlignment = TextAlignment.Right,
                        Margin = new Thickness(0)
                    };

                    var row = new TableRow();

                    row.Cells.Add(
                        new TableCell(para)
                        {
                            Padding = new Thickness(0)
                        });

                    headerRightGroup.Rows.Add(row);
                }

                // Phone and fax share one line, separated by two spaces when both are present. If
                // only one is present, only that one prints.
                if (!string.IsNullOrWhiteSpace(
                        companySettings.Phone) ||
                    !string.IsNullOrWhiteSpace(
                        companySettings.Fax))
                {
                    string contactText = "";

                    if (!string.IsNullOrWhiteSpace(
                            companySettings.Phone))
                    {
                        contactText =
                            $"TEL：{companySettings.Phone}";
                    }

                    if (!string.IsNullOrWhiteSpace(
                            companySettings.Fax))
                    {
                        if (!string.IsNullOrWhiteSpace(contactText))
                            contactText += "  ";

                        contactText +=
                            $"FAX：{companySettings.Fax}";
                    }

                    var para =
                        new Paragraph(
                            new Run(contactText))
                        {
                            TextAlignment =
                                TextAlignment.Right,
                            Margin = new Thickness(0)
                        };

                    var row = new TableRow();

                    row.Cells.Add(
                        new TableCell(para)
                        {
                            Padding = new Thickness(0)
                        });

                    headerRightGroup.Rows.Add(row);
                }

                if (!string.IsNullOrWhiteSpace(
                        companySettings
                            .InvoiceRegistrationNumber))
                {
                    var para =
                        new Paragraph(
                            new Run(
                                $"登録番号：" +
                                $"{companySettings.InvoiceRegistrationNumber}"))
                        {
                            TextAlignment =
                                TextAlignment.Left,
                            Margin = new Thickness(0)
                        };

                    var row = new TableRow();

                    row.Cells.Add(
                        new TableCell(para)
                        {
                            Padding = new Thickness(0)
                        });

                    headerRightGroup.Rows.Add(row);
                }
            }

            headerRightTable.RowGroups.Add(
                headerRightGroup);

            var headerRightCell = new TableCell();

            headerRightCell.Blocks.Add(issueInfoPara);
            headerRightCell.Blocks.Add(headerRightTable);

            headerRightCell.Padding =
                new Thickness(20, 0, 0, 10);

            headerRow.Cells.Add(customerCell);
            headerRow.Cells.Add(headerRightCell);

            headerGroup.Rows.Add(headerRow);

            headerTable.RowGroups.Add(headerGroup);

            doc.Blocks.Add(headerTable);

            // N0 adds group separators and rounds away any fraction, with a yen sign before the
            // amount and a dash after it. For example, 12500 prints as "￥12,500－". The bottom
            // border of the paragraph draws the line under the amount.
            var amountPara = new Paragraph(
                new Run($"￥{receipt.Amount:N0}－")
                {
                    FontFamily =
                        new FontFamily("Yu Gothic UI"),
                    FontSize = 26,
                    FontWeight = FontWeights.Bold
                })
            {
                FontFamily =
                    new FontFamily("Yu Gothic UI"),
                FontSize = 26,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                BorderBrush = Brushes.Black,
                BorderThickness =
                    new Thickness(0, 0, 0, 1),
                Padding =
                    new Thickness(0, 0, 0, 8),
                Margin =
                    new Thickness(40, 25, 40, 20)
            };

            doc.Blocks.Add(amountPara);

            List<ReceiptTaxSummary> taxSummaries =
                GetReceiptTaxSummaries(receipt);

            // When there is no tax breakdown, the whole tax table is left out.
            if (taxSummaries.Count > 0)
            {
                var taxTable = new Table
                {
                    CellSpacing = 0,
                    Margin =
                        new Thickness(40, 0, 40, 18)
                };

                taxTable.Columns.Add(
                    new TableColumn
                    {
                        Width =
                            new GridLength(
                                1,
                                GridUnitType.Star)
                    });

                var taxGroup =
                    new TableRowGroup();

                foreach (ReceiptTaxSummary taxSummary
                    in taxSummaries)
                {
                    string rateText =
                        taxSummary.TaxRate.ToString(
                            "0.##",
                            CultureInfo.InvariantCulture);

                    var para = new Paragraph(
                        new Run(
                            $"{rateText}%対象" +
                            $"　{taxSummary.GrossAmount:N0}円" +
                            $"（内消費税 " +
                            $"{taxSummary.TaxAmount:N0}円）"))
                    {
                        FontSize = 11,
                        TextAlignment =
                            TextAlignment.Right,
                        Margin = new Thickness(0)
                    };

                    var row =
                        new TableRow();

                    row.Cells.Add(
                        new TableCell(para)
                        {
                            Padding =
                                new Thickness(
                                    0,
                                    2,
                                    0,
                                    2)
                        });

                    taxGroup.Rows.Add(row);
                }

                taxTable.RowGroups.Add(taxGroup);

                doc.Blocks.Add(taxTable);
            }

            // A blank description falls back to the same default text that InitializeWindow puts
            // in the form.
            string description =
                string.IsNullOrWhiteSpace(
                    receipt.Description)
                ? "お品代として"
                : receipt.Description;

            var descriptionPara = new Paragraph(
                new Run($"但し　{description}"))
            {
                FontSize = 14,
                Margin =
                    new Thickness(20, 0, 20, 30)
            };

            doc.Blocks.Add(descriptionPara);

            var footerPara = new Paragraph(
                new Run("上記正に領収いたしました。"))
            {
                Margin =
                    new Thickness(20, 0, 20, 35)
            };

            doc.Blocks.Add(footerPara);

            return doc;
        }

        /// <summary>
        /// Checks the CompanyLogo folder under the local application data folder for a PNG, then a
        /// JPG, then a JPEG file. The first file that exists is used. It returns null when none
        /// exists.
        /// </summary>
        private string? GetCompanyLogoPath()
        {
            string appDataFolder =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder
                            .LocalApplicationData),
                    "RalrofenBusiness");

            string logoFolder =
                Path.Combine(
                    appDataFolder,
                    "CompanyLogo");

            string[] fileNames =
            {
                "CompanyLogo.png",
                "CompanyLogo.jpg",
                "CompanyLogo.jpeg"
            };

            foreach (string fileName in fileNames)
            {
                string path =
                    Path.Combine(
                        logoFolder,
                        fileName);

                if (File.Exists(path))
                    return path;
            }

            return null;
        }

        /// <summary>
        /// The OnLoad cache option reads the whole file during EndInit, so the file isn't held open
        /// afterwards. Freezing the image makes it immutable, so it can be used from other threads
        /// while printing.
        /// </summary>
        private BitmapImage LoadPrintBitmapImage(
            string filePath)
        {
            var image = new BitmapImage();

            image.BeginInit();

            image.CacheOption =
                BitmapCacheOption.OnLoad;

            image.UriSource =
                new Uri(
                    filePath,
                    UriKind.Absolute);

            image.EndInit();

            image.Freeze();

            return image;
        }

        private void CloseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The existing customer ids are recorded before the settings dialog opens. After the
        /// dialog closes, the new customer is taken to be a reloaded customer whose id wasn't in
        /// that snapshot; if there are several, the one with the highest id is chosen. If the
        /// dialog added no customer, no customer is chosen and the payment and invoice lists are
        /// not refiltered.
        /// </summary>
        private void NewCustomerButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            var existingIds =
                customers.Select(x => x.Id).ToList();

            var window = new CustomerSettingsWindow
            {
                Owner = this
            };

            window.ShowDialog();

            var latestCustomers =
                DataService.LoadCustomers();

            Customer? newCustomer =
                latestCustomers
                    .Where(x =>
                        !existingIds.Contains(x.Id))
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefault();

            customers = latestCustomers;

            // Setting ItemsSource to null first forces the combo box to rebind to the reloaded
            // list.
            CustomerComboBox.ItemsSource = null;
            CustomerComboBox.ItemsSource = customers;

            if (newCustomer != null)
            {
                CustomerComboBox.SelectedItem =
                    customers.FirstOrDefault(x =>
                        x.Id == newCustomer.Id);
            }

            if (newCustomer != null)
            {
                // Both lists are refreshed here directly, in addition to whatever the customer
                // selection handler does after load.
                RefreshPaymentComboBox(newCustomer.Id);
                RefreshInvoiceComboBox(newCustomer.Id);
            }
        }

        /// <summary>
        /// For a new receipt, the id returned by SaveReceipt is kept in editingReceiptId, so a
        /// second click updates the same record instead of inserting another one. Any exception is
        /// shown with its message, and the form keeps its input.
        /// </summary>
        private void SaveButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            ReceiptRecord? receipt =
                CreateReceiptFromScreen();

            if (receipt == null)
                return;

            try
            {
                if (editingReceiptId.HasValue)
                {
                    receipt.Id =
                        editingReceiptId.Value;

                    DataService
                        .UpdateReceipt(receipt);
                }
                else
                {
                    long savedId =
                        DataService
                            .SaveReceipt(receipt);

                    editingReceiptId = savedId;
                }

                MessageBox.Show(
                    "領収書を保存しました。",
                    "保存完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "領収書の保存に失敗しました。\n\n" +
                    ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the customer, the issue date and the amount, in that order. The first check that
        /// fails shows a message and returns null, and both saving and printing then stop.
        /// </summary>
        private ReceiptRecord? CreateReceiptFromScreen()
        {
            Customer? selectedCustomer =
                CustomerComboBox.SelectedItem as Customer;

            if (selectedCustomer == null)
            {
                MessageBox.Show(
                    "取引先を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return null;
            }

            if (!IssueDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "発行日を入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return null;
            }

            // The amount is parsed in the current culture with NumberStyles.Number, which accepts
            // group separators and a decimal point but not a currency symbol. For example,
            // "12,500" is accepted in a culture that uses commas. Zero and negative amounts are
            // rejected.
            if (!decimal.TryParse(
                AmountTextBox.Text,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out decimal amount) ||
                amount <= 0)
            {
                MessageBox.Show(
                    "領収金額を正しく入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return null;
            }

            var paymentChoice =
                PaymentComboBox.SelectedItem as PaymentChoice;

            var invoiceChoice =
                InvoiceComboBox.SelectedItem as InvoiceChoice;

            string paymentMethod = "";

            // The payment method is copied from the cached payment record. It stays empty when no
            // payment is chosen or the id isn't found.
            if (paymentChoice?.PaymentId != null)
            {
                PaymentRecord? payment =
                    payments.FirstOrDefault(x =>
                        x.Id ==
                        paymentChoice.PaymentId.Value);

                paymentMethod =
                    payment?.PaymentMethod ?? "";
            }

            // The customer's company name is copied into the record so the printout can show it
            // without another lookup.
            return new ReceiptRecord
            {
                Id =
                    editingReceiptId ?? 0,

                ReceiptNumber =
                    ReceiptNumberTextBox
                    .Text
                    .Trim(),

                PaymentId =
                    paymentChoice?.PaymentId,

                InvoiceDocumentId =
                    invoiceChoice?.DocumentId,

                CustomerId =
                    selectedCustomer.Id,

                ReceiptDate =
                    IssueDatePicker.SelectedDate.Value,

                Amount =
                    amount,

                PaymentMethod =
                    paymentMethod,

                Description =
                    DescriptionTextBox.Text.Trim(),

                Note =
                    NoteTextBox.Text.Trim(),

                CustomerCompanyName =
                    selectedCustomer.CompanyName
                    ?? ""
            };
        }

        /// <summary>
        /// An item in the payment combo box. A null PaymentId marks the "no payment" entry at the
        /// top of the list.
        /// </summary>
        private class PaymentChoice
        {
            public long? PaymentId
            {
                get; set;
            }

            public string DisplayText
            {
                get; set;
            } = "";
        }

        /// <summary>
        /// An item in the invoice combo box. A null DocumentId marks the "no invoice" entry at the
        /// top of the list.
        /// </summary>
        private class InvoiceChoice
        {
            public long? DocumentId
            {
                get; set;
            }

            public string DisplayText
            {
                get; set;
            } = "";
        }

        /// <summary>
        /// One printed tax line. TaxRate is a percentage, GrossAmount includes the tax, and
        /// TaxAmount is the tax contained in it.
        /// </summary>
        private class ReceiptTaxSummary
        {
            public decimal TaxRate
            {
                get; set;
            }

            public decimal GrossAmount
            {
                get; set;
            }

            public decimal TaxAmount
            {
                get; set;
            }
        }
    }
}
