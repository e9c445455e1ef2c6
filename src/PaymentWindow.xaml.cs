/*
 * Drives a form for recording a payment received from a customer, either as a new entry or as an
 * edit of a stored one, and optionally tied to an invoice. Customers, invoices and payment methods
 * are read from DataService when the window is built, and the invoice list is rebuilt and filtered
 * whenever the customer changes. Picking an invoice fills in its customer and total. Only payments
 * with no invoice get a tax category and a tax breakdown. Every change handler does nothing until
 * the window has loaded, so setup code must call UpdateTaxInputState and RecalculateTax itself,
 * and saving validates the inputs before inserting or updating through DataService.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelviVex
{
    public partial class PaymentWindow : Window
    {
        /// <summary>
        /// Set for an edit, and after a first successful insert. When it has a value, saving
        /// updates that id instead of adding a record, and the payment number stays fixed when the
        /// date changes.
        /// </summary>
        private long? editingPaymentId = null;
        /// <summary>
        /// Invoice to preselect during InitializeWindow; null when the window was opened without
        /// one.
        /// </summary>
        private long? initialInvoiceDocumentId = null;
        /// <summary>
        /// Holds the Customer instances bound to CustomerComboBox. Selection lookups search this
        /// list so that the selected object is one the combo box actually contains.
        /// </summary>
        private List<Customer> customers = new List<Customer>();
        /// <summary>
        /// Every invoice loaded at startup; RefreshInvoiceComboBox filters this list rather than
        /// querying DataService again.
        /// </summary>
        private List<SalesDocument> invoices = new List<SalesDocument>();

        public PaymentWindow()
        {
            InitializeComponent();
            InitializeWindow();
        }

        /// <summary>
        /// Opens a new payment with the given invoice, its customer and its total already filled
        /// in.
        /// </summary>
        public PaymentWindow(long invoiceDocumentId)
        {
            InitializeComponent();
            initialInvoiceDocumentId = invoiceDocumentId;
            InitializeWindow();
        }

        /// <summary>
        /// editingPaymentId is set whether or not editMode is true, so saving always updates
        /// paymentId. The stored values are only read into the form when editMode is true.
        /// </summary>
        public PaymentWindow(long paymentId, bool editMode)
        {
            InitializeComponent();
            editingPaymentId = paymentId;
            InitializeWindow();

            if (editMode)
            {
                LoadPayment(paymentId);
            }
        }

        /// <summary>
        /// Runs before the window is loaded, so the change handlers that are triggered here all
        /// return early; that is why the tax state is updated by hand.
        /// </summary>
        private void InitializeWindow()
        {
            // Subscribed before the date is set, but the handler ignores this first assignment
            // because IsLoaded is still false.
            PaymentDatePicker.SelectedDateChanged += PaymentDatePicker_SelectedDateChanged;

            PaymentDatePicker.SelectedDate = DateTime.Today;
            SettlementDueDatePicker.SelectedDate = null;
            // Index 1 is the same entry SetSettlementStatus falls back to when no item matches.
            SettlementStatusComboBox.SelectedIndex = 1;
            TaxCategoryComboBox.SelectedIndex = 0;

            // Called before LoadInvoices, when InvoiceComboBox has no selection, so
            // IsDirectPayment is true and the tax inputs begin enabled.
            UpdateTaxInputState();
            RecalculateTax();

            LoadCustomers();
            LoadInvoices();
            LoadPaymentMethods();

            // Numbered by today's date; LoadPayment later replaces it with the stored number in
            // edit mode.
            PaymentNumberTextBox.Text =
                DataService.GetNextPaymentNumber(DateTime.Today);

            // Done last because it needs both the customers and invoices lists filled.
            if (initialInvoiceDocumentId.HasValue)
            {
                SelectInitialInvoice(initialInvoiceDocumentId.Value);
            }
        }

        private void LoadCustomers()
        {
            customers = DataService.LoadCustomers();
            CustomerComboBox.ItemsSource = customers;
        }

        private void LoadInvoices()
        {
            invoices = DataService.LoadInvoices();
            RefreshInvoiceComboBox(null);
        }

        private void LoadPaymentMethods()
        {
            PaymentMethodComboBox.ItemsSource =
                DataService.LoadPaymentMethods();

            // Chooses the first method so that a new payment passes the empty-method check in
            // SaveButton_Click without any user action.
            if (PaymentMethodComboBox.Items.Count > 0)
            {
                PaymentMethodComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Selects the ComboBoxItem whose text matches the status, using "決済済" when none is given
        /// and index 1 when no item matches.
        /// </summary>
        private void SetSettlementStatus(string settlementStatus)
        {
            string targetStatus = string.IsNullOrWhiteSpace(settlementStatus)
                ? "決済済"
                : settlementStatus;

            foreach (object item in SettlementStatusComboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    comboBoxItem.Content?.ToString() == targetStatus)
                {
                    SettlementStatusComboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }

            SettlementStatusComboBox.SelectedIndex = 1;
        }

        /// <summary>
        /// Returns "" when nothing is selected, which SaveButton_Click reports as a missing status.
        /// </summary>
        private string GetSettlementStatus()
        {
            if (SettlementStatusComboBox.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// Rebuilds the invoice choices: a null-customer argument lists all invoices, otherwise
        /// only that customer's. Any earlier invoice selection is dropped.
        /// </summary>
        private void RefreshInvoiceComboBox(long? customerId)
        {
            List<InvoiceChoice> invoiceChoices = new List<InvoiceChoice>();

            // Always the first entry; its null DocumentId is what IsDirectPayment reads as a
            // payment with no invoice.
            invoiceChoices.Add(new InvoiceChoice
            {
                DocumentId = null,
                DisplayText = "請求書を指定しない（直接入金）"
            });

            // Where clause is deferred, so filtering happens as the foreach below enumerates.
            IEnumerable<SalesDocument> filteredInvoices = invoices;

            if (customerId.HasValue)
            {
                filteredInvoices = invoices.Where(x =>
                    x.CustomerId == customerId.Value);
            }

            foreach (SalesDocument invoice in filteredInvoices)
            {
                invoiceChoices.Add(new InvoiceChoice
                {
                    DocumentId = invoice.Id,
                    DisplayText =
                        $"{invoice.DocumentNumber}　" +
                        $"{invoice.IssueDate:yyyy/MM/dd}　" +
                        $"{invoice.TotalAmount:N0}円"
                });
            }

            InvoiceComboBox.ItemsSource = invoiceChoices;
            InvoiceComboBox.DisplayMemberPath = "DisplayText";
            // Resets to the no-invoice entry. Once loaded, this raises
            // InvoiceComboBox_SelectionChanged, which re-enables the tax inputs.
            InvoiceComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Does nothing if the id is not among the loaded invoices. Because the handlers are
        /// inactive before load, the customer selection does not rebuild the list, so
        /// RefreshInvoiceComboBox is called explicitly.
        /// </summary>
        private void SelectInitialInvoice(long invoiceDocumentId)
        {
            SalesDocument invoice = invoices.FirstOrDefault(x =>
                x.Id == invoiceDocumentId);

            if (invoice == null)
            {
                return;
            }

            if (invoice.CustomerId.HasValue)
            {
                Customer customer = customers.FirstOrDefault(x =>
                    x.Id == invoice.CustomerId.Value);

                if (customer != null)
                {
                    CustomerComboBox.SelectedItem = customer;
                }
            }

            // A null CustomerId lists all invoices, which still includes this one.
            RefreshInvoiceComboBox(invoice.CustomerId);

            InvoiceChoice choice = InvoiceComboBox.Items
                .OfType<InvoiceChoice>()
                .FirstOrDefault(x => x.DocumentId == invoiceDocumentId);

            if (choice != null)
            {
                InvoiceComboBox.SelectedItem = choice;
            }

            // The invoice handler is skipped before load, so the tax inputs are disabled here.
            UpdateTaxInputState();

            // Whole number with no grouping, for example 12345 rather than "12,345", so it parses
            // again under NumberStyles.Number.
            AmountTextBox.Text =
                invoice.TotalAmount.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fills the form from the stored record; must run after InitializeWindow, since it relies
        /// on the loaded lists and on the number generated there being overwritten.
        /// </summary>
        private void LoadPayment(long paymentId)
        {
            PaymentRecord payment = DataService.LoadPayment(paymentId);

            if (payment == null)
            {
                MessageBox.Show(
                    "入金記録が見つかりません。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // The close is deferred to Loaded rather than done in the constructor.
                // DialogResult is never set, so a ShowDialog caller sees a result other than true.
                Loaded += (sender, e) => Close();
                return;
            }

            PaymentNumberTextBox.Text = payment.PaymentNumber;
            PaymentDatePicker.SelectedDate = payment.PaymentDate;

            AmountTextBox.Text =
                payment.Amount.ToString("0", CultureInfo.InvariantCulture);

            // Matching relies on the payment methods being plain strings, as SaveButton_Click
            // reads them.
            PaymentMethodComboBox.SelectedItem = payment.PaymentMethod;

            SettlementDueDatePicker.SelectedDate = payment.SettlementDueDate;
            SetSettlementStatus(payment.SettlementStatus);

            NoteTextBox.Text = payment.Note;

            if (payment.CustomerId.HasValue)
            {
                Customer customer = customers.FirstOrDefault(x =>
                    x.Id == payment.CustomerId.Value);

                if (customer != null)
                {
                    CustomerComboBox.SelectedItem = customer;
                }
            }

            // Filters by the stored customer id even when that customer was not found in the list.
            RefreshInvoiceComboBox(payment.CustomerId);

            // For invoice-linked payments the stored tax fields are not restored;
            // UpdateTaxInputState disables the category and clears the tax boxes.
            if (payment.InvoiceDocumentId.HasValue)
            {
                InvoiceChoice choice = InvoiceComboBox.Items
                    .OfType<InvoiceChoice>()
                    .FirstOrDefault(x =>
                        x.DocumentId == payment.InvoiceDocumentId.Value);

                if (choice != null)
                {
                    InvoiceComboBox.SelectedItem = choice;
                }

                UpdateTaxInputState();
            }
            else
            {
                // The category must be set before UpdateTaxInputState, which shows the mixed-rate
                // boxes only when the category is already "混合税率" and clears them otherwise.
                SetTaxCategory(payment.TaxCategory);

                if (payment.TaxCategory == "混合税率")
                {
                    Mixed10AmountTextBox.Text =
                        payment.Mixed10GrossAmount.ToString("0", CultureInfo.InvariantCulture);

                    Mixed8AmountTextBox.Text =
                        payment.Mixed8GrossAmount.ToString("0", CultureInfo.InvariantCulture);
                }

                // Needed here because the TextChanged and SelectionChanged handlers do not run
                // before load.
                UpdateTaxInputState();
                RecalculateTax();
            }

            Title = "入金編集";
        }

        /// <summary>
        /// After load, gives a new payment a number based on the chosen date, falling back to today
        /// when the date is cleared. A payment that has an id keeps its number.
        /// </summary>
        private void PaymentDatePicker_SelectedDateChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            if (editingPaymentId.HasValue)
            {
                return;
            }

            PaymentNumberTextBox.Text =
                DataService.GetNextPaymentNumber(
                    PaymentDatePicker.SelectedDate ?? DateTime.Today);
        }

        /// <summary>
        /// Limits the invoices to the chosen customer and resets to no invoice; with no customer
        /// chosen, every invoice is listed.
        /// </summary>
        private void CustomerComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            Customer selectedCustomer =
                CustomerComboBox.SelectedItem as Customer;

            RefreshInvoiceComboBox(selectedCustomer?.Id);
        }

        /// <summary>
        /// Enables or disables tax entry to match the choice. For an invoice, it also aligns the
        /// customer and copies the invoice total into the amount.
        /// </summary>
        private void InvoiceComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            InvoiceChoice choice =
                InvoiceComboBox.SelectedItem as InvoiceChoice;

            // Runs before the early returns so that the tax inputs follow the choice even when the
            // invoice cannot be found.
            UpdateTaxInputState();

            // A null selection occurs while the list is being replaced; it is handled like the
            // no-invoice entry.
            if (choice == null || !choice.DocumentId.HasValue)
            {
                RecalculateTax();
                return;
            }

            SalesDocument invoice = invoices.FirstOrDefault(x =>
                x.Id == choice.DocumentId.Value);

            if (invoice == null)
            {
                return;
            }

            // An invoice with no customer leaves the current customer as it is.
            if (invoice.CustomerId.HasValue)
            {
                Customer customer = customers.FirstOrDefault(x =>
                    x.Id == invoice.CustomerId.Value);

                // Changing the customer here re-runs CustomerComboBox_SelectionChanged, which
                // rebuilds the invoice list and resets it to the no-invoice entry, so the chosen
                // invoice is selected again in the rebuilt list.
                if (customer != null &&
                    CustomerComboBox.SelectedItem != customer)
                {
                    CustomerComboBox.SelectedItem = customer;
                    InvoiceComboBox.SelectedItem = InvoiceComboBox.Items
                        .OfType<InvoiceChoice>()
                        .FirstOrDefault(x => x.DocumentId == invoice.Id);
                }
            }

            // Setting the text raises AmountTextBox_TextChanged, whose recalculation clears the
            // tax boxes for an invoice-linked payment; they are cleared here as well.
            AmountTextBox.Text =
                invoice.TotalAmount.ToString("0", CultureInfo.InvariantCulture);

            TaxExcludedAmountTextBox.Text = "";
            TaxAmountTextBox.Text = "";
        }

        /// <summary>
        /// Refreshes the tax breakdown on each edit of the amount after load.
        /// </summary>
        private void AmountTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            RecalculateTax();
        }

        /// <summary>
        /// Shows or hides the mixed-rate inputs and recomputes tax when the category changes after
        /// load.
        /// </summary>
        private void TaxCategoryComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            UpdateTaxInputState();
            RecalculateTax();
        }

        private void MixedAmountTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            RecalculateTax();
        }

        /// <summary>
        /// Returns the text of the selected ComboBoxItem, or "" when nothing is selected.
        /// </summary>
        private string GetTaxCategory()
        {
            if (TaxCategoryComboBox.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// Empty input means the standard 10% category; an unknown category falls back to index 0.
        /// </summary>
        private void SetTaxCategory(string taxCategory)
        {
            string targetCategory = string.IsNullOrWhiteSpace(taxCategory)
                ? "標準税率 10%"
                : taxCategory;

            foreach (object item in TaxCategoryComboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    comboBoxItem.Content?.ToString() == targetCategory)
                {
                    TaxCategoryComboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }

            TaxCategoryComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// True for the no-invoice entry and also when nothing is selected, for example before
        /// LoadInvoices has filled the list.
        /// </summary>
        private bool IsDirectPayment()
        {
            InvoiceChoice choice =
                InvoiceComboBox.SelectedItem as InvoiceChoice;

            return choice == null || !choice.DocumentId.HasValue;
        }

        /// <summary>
        /// Keeps the tax controls consistent with the invoice choice and the category. It only
        /// changes enablement, visibility and cleared text; RecalculateTax computes the values.
        /// </summary>
        private void UpdateTaxInputState()
        {
            bool isDirectPayment = IsDirectPayment();

            // Invoice-linked payments are saved with no category, so the category is locked.
            TaxCategoryComboBox.IsEnabled = isDirectPayment;

            string taxCategory = GetTaxCategory();
            bool isMixed = isDirectPayment && taxCategory == "混合税率";

            Mixed10AmountLabel.Visibility =
                isMixed ? Visibility.Visible : Visibility.Collapsed;

            Mixed10AmountTextBox.Visibility =
                isMixed ? Visibility.Visible : Visibility.Collapsed;

            Mixed8AmountLabel.Visibility =
                isMixed ? Visibility.Visible : Visibility.Collapsed;

            Mixed8AmountTextBox.Visibility =
                isMixed ? Visibility.Visible : Visibility.Collapsed;

            // Hidden mixed-rate amounts are cleared so that stale values cannot be parsed later.
            if (!isMixed)
            {
                Mixed10AmountTextBox.Text = "";
                Mixed8AmountTextBox.Text = "";
            }

            // Clears the tax boxes so an invoice-linked payment shows no breakdown.
            if (!isDirectPayment)
            {
                TaxExcludedAmountTextBox.Text = "";
                TaxAmountTextBox.Text = "";
            }
        }

        /// <summary>
        /// Fills the read-only tax fields for direct payments only. The amount includes tax, and
        /// the tax part is floor(amount × rate / (100 + rate)).
        /// </summary>
        private void RecalculateTax()
        {
            // An invoice-linked payment shows no breakdown.
            if (!IsDirectPayment())
            {
                TaxExcludedAmountTextBox.Text = "";
                TaxAmountTextBox.Text = "";
                return;
            }

            decimal amount;
            // Parses with the current culture, so grouped input such as "1,000" is accepted.
            // Negative or unparsable amounts clear the fields; zero is displayed, although saving
            // rejects it.
            if (!decimal.TryParse(
                AmountTextBox.Text,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out amount) || amount < 0)
            {
                TaxExcludedAmountTextBox.Text = "";
                TaxAmountTextBox.Text = "";
                return;
            }

            // A category that matches no branch, such as "", leaves tax 0 and the full amount as
            // the amount excluding tax.
            string taxCategory = GetTaxCategory();

            decimal taxAmount = 0;
            decimal taxExcludedAmount = amount;

            if (taxCategory == "標準税率 10%")
            {
                // Example: 1000 gives 10000 / 110 = 90.9…, floored to 90 tax, leaving 910. At 8%,
                // 1000 gives 74 tax and 926.
                taxAmount = Math.Floor(amount * 10 / 110);
                taxExcludedAmount = amount - taxAmount;
            }
            else if (taxCategory == "軽減税率 8%")
            {
                taxAmount = Math.Floor(amount * 8 / 108);
                taxExcludedAmount = amount - taxAmount;
            }
            else if (taxCategory == "非課税" || taxCategory == "対象外")
            {
                taxAmount = 0;
                taxExcludedAmount = amount;
            }
            else if (taxCategory == "混合税率")
            {
                // Here the breakdown comes from the two part amounts, not from AmountTextBox. When
                // the parts do not add up to the amount, the displayed figures differ from what
                // saving would accept.
                decimal mixed10GrossAmount = 0;
                decimal mixed8GrossAmount = 0;

                // A part that fails to parse counts as 0, because TryParse sets the out value to
                // zero on failure.
                decimal.TryParse(
                    Mixed10AmountTextBox.Text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out mixed10GrossAmount);

                decimal.TryParse(
                    Mixed8AmountTextBox.Text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out mixed8GrossAmount);

                // Each part is floored separately. Example: 660 at 10% gives 60 tax and 540 at 8%
                // gives 40, so 100 tax and 1100 excluding tax.
                decimal tax10 = Math.Floor(mixed10GrossAmount * 10 / 110);
                decimal tax8 = Math.Floor(mixed8GrossAmount * 8 / 108);

                taxAmount = tax10 + tax8;
                taxExcludedAmount =
                    mixed10GrossAmount + mixed8GrossAmount - taxAmount;
            }

            // Whole numbers only, with no group separators.
            TaxExcludedAmountTextBox.Text =
                taxExcludedAmount.ToString("0", CultureInfo.InvariantCulture);

            TaxAmountTextBox.Text =
                taxAmount.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Opens the customer editor modally and then selects the customer it added, if any.
        /// </summary>
        private void NewCustomerButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Snapshot of the ids taken before the dialog, used to find what it added.
            List<long> existingIds = customers
                .Select(x => x.Id)
                .ToList();

            CustomerSettingsWindow window = new CustomerSettingsWindow
            {
                Owner = this
            };

            window.ShowDialog();

            List<Customer> reloadedCustomers =
                DataService.LoadCustomers();

            // When several customers were added, the one with the highest id is chosen.
            Customer newCustomer = reloadedCustomers
                .Where(x => !existingIds.Contains(x.Id))
                .OrderByDescending(x => x.Id)
                .FirstOrDefault();

            customers = reloadedCustomers;
            // Setting the source to null clears the old selection, because the old Customer
            // objects are not part of the reloaded list. If no customer was added, the box ends up
            // with nothing selected.
            CustomerComboBox.ItemsSource = null;
            CustomerComboBox.ItemsSource = customers;

            if (newCustomer != null)
            {
                CustomerComboBox.SelectedItem = customers
                    .FirstOrDefault(x => x.Id == newCustomer.Id);
            }
        }

        /// <summary>
        /// Checks the inputs in a fixed order and stops at the first problem with a warning. It
        /// then computes the tax fields and inserts or updates the payment.
        /// </summary>
        private void SaveButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            Customer selectedCustomer =
                CustomerComboBox.SelectedItem as Customer;

            if (selectedCustomer == null)
            {
                MessageBox.Show(
                    "取引先を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!PaymentDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "入金日を入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            decimal amount;
            // Zero is rejected here, unlike in RecalculateTax.
            if (!decimal.TryParse(
                AmountTextBox.Text,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out amount) || amount <= 0)
            {
                MessageBox.Show(
                    "入金額を正しく入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Empty when the selected method is not a string.
            string paymentMethod =
                PaymentMethodComboBox.SelectedItem as string ?? "";

            if (string.IsNullOrWhiteSpace(paymentMethod))
            {
                MessageBox.Show(
                    "入金方法を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string settlementStatus = GetSettlementStatus();

            if (string.IsNullOrWhiteSpace(settlementStatus))
            {
                MessageBox.Show(
                    "決済状態を選択してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // An unpaid status needs a due date. For other statuses a due date is optional but is
            // still saved if one is set.
            if (settlementStatus == "未決済" &&
                !SettlementDueDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "未決済の場合は決済予定日を入力してください。",
                    "確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            InvoiceChoice selectedInvoice =
                InvoiceComboBox.SelectedItem as InvoiceChoice;

            // Defaults that an invoice-linked payment keeps: empty category, zero tax, null rate
            // and zero mixed parts.
            string taxCategory = "";
            decimal taxExcludedAmount = 0;
            decimal taxAmount = 0;
            decimal? taxRate = null;
            decimal mixed10GrossAmount = 0;
            decimal mixed8GrossAmount = 0;

            if (selectedInvoice == null ||
                !selectedInvoice.DocumentId.HasValue)
            {
                taxCategory = GetTaxCategory();

                if (string.IsNullOrWhiteSpace(taxCategory))
                {
                    MessageBox.Show(
                        "税区分を選択してください。",
                        "確認",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // A mixed-rate payment saves a null rate and the two gross parts. The parts must
                // be non-negative and add up exactly to the amount.
                if (taxCategory == "混合税率")
                {
                    if (!decimal.TryParse(
                        Mixed10AmountTextBox.Text,
                        NumberStyles.Number,
                        CultureInfo.CurrentCulture,
                        out mixed10GrossAmount) || mixed10GrossAmount < 0)
                    {
                        MessageBox.Show(
                            "10%対象額を正しく入力してください。",
                            "確認",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    if (!decimal.TryParse(
                        Mixed8AmountTextBox.Text,
                        NumberStyles.Number,
                        CultureInfo.CurrentCulture,
                        out mixed8GrossAmount) || mixed8GrossAmount < 0)
                    {
                        MessageBox.Show(
                            "8%対象額を正しく入力してください。",
                            "確認",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // This equality is what lets amount - taxAmount below match the breakdown
                    // shown by RecalculateTax.
                    if (mixed10GrossAmount + mixed8GrossAmount != amount)
                    {
                        MessageBox.Show(
                            "10%対象額と8%対象額の合計を入金額（税込）と一致させてください。",
                            "確認",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    decimal tax10 = Math.Floor(mixed10GrossAmount * 10 / 110);
                    decimal tax8 = Math.Floor(mixed8GrossAmount * 8 / 108);

                    taxAmount = tax10 + tax8;
                    taxExcludedAmount = amount - taxAmount;
                }
                else if (taxCategory == "標準税率 10%")
                {
                    // Only single-rate categories record a rate.
                    taxRate = 10;
                    taxAmount = Math.Floor(amount * 10 / 110);
                    taxExcludedAmount = amount - taxAmount;
                }
                else if (taxCategory == "軽減税率 8%")
                {
                    taxRate = 8;
                    taxAmount = Math.Floor(amount * 8 / 108);
                    taxExcludedAmount = amount - taxAmount;
                }
                else
                {
                    // Covers "非課税", "対象外" and any other non-empty category: no tax, and the whole
                    // amount is treated as excluding tax.
                    taxAmount = 0;
                    taxExcludedAmount = amount;
                }
            }

            // Id 0 marks a new record, and InvoiceDocumentId is null for the no-invoice entry.
            PaymentRecord payment = new PaymentRecord
            {
                Id = editingPaymentId ?? 0,
                PaymentNumber = PaymentNumberTextBox.Text.Trim(),
                InvoiceDocumentId = selectedInvoice?.DocumentId,
                CustomerId = selectedCustomer.Id,
                PaymentDate = PaymentDatePicker.SelectedDate.Value,
                Amount = amount,
                TaxExcludedAmount = taxExcludedAmount,
                TaxAmount = taxAmount,
                TaxCategory = taxCategory,
                TaxRate = taxRate,
                Mixed10GrossAmount = mixed10GrossAmount,
                Mixed8GrossAmount = mixed8GrossAmount,
                PaymentMethod = paymentMethod,
                SettlementDueDate = SettlementDueDatePicker.SelectedDate,
                SettlementStatus = settlementStatus,
                Note = NoteTextBox.Text.Trim(),
                CustomerCompanyName = selectedCustomer.CompanyName ?? ""
            };

            try
            {
                if (editingPaymentId.HasValue)
                {
                    DataService.UpdatePayment(payment);
                }
                else
                {
                    // The id is kept right away, so if anything later in this block throws and the
                    // user saves again, the same record is updated instead of a second one being
                    // inserted.
                    long newPaymentId =
                        DataService.SavePayment(payment);

                    editingPaymentId = newPaymentId;
                }

                MessageBox.Show(
                    "入金を保存しました。",
                    "保存完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Tells a ShowDialog caller that the payment was saved.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On any failure the window stays open with the inputs intact, so the user can
                // correct them and save again.
                MessageBox.Show(
                    "入金の保存に失敗しました。\n\n" +
                    ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes without setting DialogResult, so a ShowDialog caller sees that nothing was saved.
        /// </summary>
        private void CloseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// One entry in InvoiceComboBox; DisplayText is shown through DisplayMemberPath.
        /// </summary>
        private class InvoiceChoice
        {
            /// <summary>
            /// Null only for the no-invoice entry.
            /// </summary>
            public long? DocumentId { get; set; }
            public string DisplayText { get; set; } = "";
        }
    }
}
