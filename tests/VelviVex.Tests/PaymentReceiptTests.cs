/*
 * Runs the payment and receipt paths of DataService, building each record the way the payment and
 * receipt windows would before it is saved. A payment tied to an invoice carries no tax fields and
 * settles the invoice's ledger entry instead of booking one. A direct payment books its own entry,
 * which is deleted with it. A customer must be added before an invoice, payment or receipt uses
 * its Id. Document numbers are read from DataService while a record is built, so each number
 * reflects the rows already stored. The tests also check list order, refused updates of unknown
 * ids, and numbering that restarts each year.
 */
using Xunit;

namespace VelviVex.Tests;

public class PaymentReceiptTests : TestData
{
    /// <summary>
    /// Read once when the class is first used, and used both for record dates and for the expected
    /// year in strings such as PAY-{year}-0001.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    private static Customer AddCustomer()
    {
        var customer = new Customer { CompanyName = "山田商店" };
        // AddCustomer returns the new row id. It is written back so that invoices, payments and
        // receipts built below can reference customer.Id.
        customer.Id = DataService.AddCustomer(customer);
        return customer;
    }

    // As InvoiceWindow saves it (company settings first): one 10% line of 10,000 yen.
    private static SalesDocument SaveInvoice(Customer customer)
    {
        // Saved first because IssuerCompanyName below reads the settings back with the
        // null-forgiving operator.
        DataService.SaveCompanySettings(new CompanySettings { CompanyName = "ベルビ工房" });
        var invoice = new SalesDocument
        {
            DocumentNumber = DataService.GetNextInvoiceNumber(Today),
            CustomerId = customer.Id,
            IssueDate = Today,
            Subtotal = 10000,
            TaxAmount = 1000,
            TotalAmount = 11000,
            Status = "Saved",
            CustomerCompanyName = customer.CompanyName,
            IssuerCompanyName = DataService.LoadCompanySettings()!.CompanyName,
            Details = { new SalesDocumentDetail { Description = "作業費", Quantity = 1, UnitPrice = 10000, Amount = 10000, TaxRate = 10 } }
        };
        // The returned id is stored on the object so that payments and receipts can link to it
        // through InvoiceDocumentId.
        invoice.Id = DataService.SaveInvoice(invoice);
        return invoice;
    }

    // As PaymentWindow builds it: no tax fields against an invoice, standard 10% when direct.
    private static PaymentRecord Payment(Customer customer, SalesDocument? invoice, decimal amount, DateTime date, string status = "決済済")
    {
        // A direct payment's tax is the 10% share of the gross, rounded down: 5,500 gives
        // floor(55,000 / 110) = 500 tax and 5,000 excluded, and 2,180 gives floor(198.18) = 198.
        // Against an invoice, both tax and the excluded amount are 0.
        decimal tax = invoice == null ? Math.Floor(amount * 10 / 110) : 0;
        // Only a 未決済 status gets a settlement due date, 30 days after the payment date. Payment
        // methods are taken at index 0, which is 現金 while the defaults are unchanged.
        return new PaymentRecord
        {
            PaymentNumber = DataService.GetNextPaymentNumber(Today),
            InvoiceDocumentId = invoice?.Id,
            CustomerId = customer.Id,
            PaymentDate = date,
            Amount = amount,
            TaxExcludedAmount = invoice == null ? amount - tax : 0,
            TaxAmount = tax,
            TaxCategory = invoice == null ? "標準税率 10%" : "",
            TaxRate = invoice == null ? 10 : null,
            PaymentMethod = DataService.LoadPaymentMethods()[0],
            SettlementDueDate = status == "未決済" ? date.AddDays(30) : null,
            SettlementStatus = status,
            CustomerCompanyName = customer.CompanyName
        };
    }

    // As ReceiptWindow.CreateReceiptFromScreen builds it from the chosen payment or invoice.
    private static ReceiptRecord Receipt(Customer customer, DateTime date, PaymentRecord? payment = null, SalesDocument? invoice = null) => new()
    {
        ReceiptNumber = DataService.GetNextReceiptNumber(date),
        PaymentId = payment?.Id,
        InvoiceDocumentId = invoice?.Id,
        CustomerId = customer.Id,
        ReceiptDate = date,
        Amount = invoice?.TotalAmount ?? payment?.Amount ?? 1000,
        PaymentMethod = payment?.PaymentMethod ?? "",
        Description = "お品代として",
        CustomerCompanyName = customer.CompanyName
    };

    /// <summary>
    /// Single both finds the invoice's ledger entry and asserts that exactly one stored entry is
    /// invoice-linked. It throws if there is none or more than one.
    /// </summary>
    private static BookEntry InvoiceEntry() =>
        DataService.LoadEntries().Single(e => DataService.IsInvoiceLinkedBookEntry(e.Id));

    [Fact]
    public void RegisterPaymentAgainstInvoiceSettlesInvoiceLedgerEntry()
    {
        var customer = AddCustomer();
        var invoice = SaveInvoice(customer);
        // Saving the invoice alone creates its ledger entry, unsettled until a payment arrives.
        Assert.Equal("未決済", InvoiceEntry().SettlementStatus);

        // PaymentWindow(invoiceId): the invoice is offered, 現金 comes first, the amount is its total.
        var offered = DataService.LoadInvoices().Single();
        Assert.Equal(invoice.Id, offered.Id);
        Assert.Equal("現金", DataService.LoadPaymentMethods()[0]);
        // Reading the next number reserves nothing. Payment() reads it again, so the saved payment
        // gets 0001, and only the save moves the next number on to 0002.
        Assert.Equal($"PAY-{Today.Year}-0001", DataService.GetNextPaymentNumber(Today));
        long id = DataService.SavePayment(Payment(customer, invoice, offered.TotalAmount, Today));

        var entry = InvoiceEntry();
        // The invoice entry takes the payment's status, its method, and the payment date as its
        // settlement date.
        Assert.Equal(("決済済", "現金", (DateTime?)Today), (entry.SettlementStatus, entry.PaymentMethod, entry.SettlementDate));
        // No second entry is booked, and the payment keeps no BookEntryId of its own.
        Assert.Single(DataService.LoadEntries());
        Assert.Null(DataService.LoadPayment(id).BookEntryId);
        Assert.Equal($"PAY-{Today.Year}-0002", DataService.GetNextPaymentNumber(Today));
    }

    [Fact]
    public void DirectMixedRatePaymentBooksOwnEntryWithPerRateLinesDeletedWithIt()
    {
        var customer = AddCustomer();
        // Built as a direct standard-rate payment, then its tax fields are overwritten with a
        // two-rate split.
        var payment = Payment(customer, null, 2180, Today);
        // 混合税率 as the window computes it: 1,100 at 10% and 1,080 at 8%.
        payment.TaxCategory = "混合税率";
        payment.TaxRate = null;
        payment.Mixed10GrossAmount = 1100;
        payment.Mixed8GrossAmount = 1080;
        // 100 is 10/110 of 1,100 and 80 is 8/108 of 1,080, so tax is 180 and the excluded amount
        // is 1,000 + 1,000 = 2,000.
        payment.TaxAmount = 100 + 80;
        payment.TaxExcludedAmount = 2000;
        long id = DataService.SavePayment(payment);

        var entry = DataService.LoadEntries().Single();
        Assert.Equal(("収入", "売上", 2180m, 180m, "混合税率"), (entry.Type, entry.Item, entry.Amount, entry.TaxAmount, entry.TaxCategory));
        Assert.True(DataService.IsPaymentLinkedBookEntry(entry.Id));
        Assert.False(DataService.IsInvoiceLinkedBookEntry(entry.Id));
        // One tax detail row per rate, with 10% listed before 8%, each holding its gross amount
        // and its tax.
        Assert.Equal(new[] { (10m, 1100m, 100m), (8m, 1080m, 80m) },
            DataService.LoadBookEntryTaxDetails(entry.Id).Select(l => (l.TaxRate!.Value, l.GrossAmount, l.TaxAmount)));

        // The edit window reads the split back.
        var loaded = DataService.LoadPayment(id);
        Assert.Equal((entry.Id, "混合税率", 1100m, 1080m), (loaded.BookEntryId!.Value, loaded.TaxCategory, loaded.Mixed10GrossAmount, loaded.Mixed8GrossAmount));

        // Deleting the payment removes its booked entry, that entry's tax detail rows, and the
        // payment link.
        DataService.DeletePayment(id);
        Assert.Empty(DataService.LoadEntries());
        Assert.Empty(DataService.LoadBookEntryTaxDetails(entry.Id));
        Assert.False(DataService.IsPaymentLinkedBookEntry(entry.Id));
    }

    [Fact]
    public void PaymentListEditSettlesAndDeleteUnsettlesInvoiceLedgerEntry()
    {
        var customer = AddCustomer();
        var invoice = SaveInvoice(customer);
        // A direct payment dated yesterday, then an unsettled payment against the invoice dated
        // today.
        DataService.SavePayment(Payment(customer, null, 5500, Today.AddDays(-1)));
        DataService.SavePayment(Payment(customer, invoice, 11000, Today, "未決済"));
        // The unsettled payment's due date, today plus 30 days, is copied onto the invoice entry.
        Assert.Equal((DateTime?)Today.AddDays(30), InvoiceEntry().SettlementDueDate);

        var listed = DataService.LoadPayments();
        // The invoice payment, saved second and dated later, is listed first, so listed[0] below
        // is that payment.
        Assert.Equal(new[] { invoice.Id, (long?)null }, listed.Select(p => p.InvoiceDocumentId));

        // 編集: PaymentWindow(id, editMode: true) loads the payment and saves it as settled.
        var stored = DataService.LoadPayment(listed[0].Id);
        // Rebuilt with the default 決済済 status. Payment() draws a fresh number, so the stored Id
        // and number are put back before the update.
        var edited = Payment(customer, invoice, stored.Amount, stored.PaymentDate);
        edited.Id = stored.Id;
        edited.PaymentNumber = stored.PaymentNumber;
        DataService.UpdatePayment(edited);
        // The settlement date is the payment date, which is today.
        Assert.Equal(("決済済", (DateTime?)Today), (InvoiceEntry().SettlementStatus, InvoiceEntry().SettlementDate));
        Assert.Equal("決済済", DataService.LoadPayments()[0].SettlementStatus);

        // 削除 keeps the invoice's entry but un-settles it.
        DataService.DeletePayment(stored.Id);
        var entry = InvoiceEntry();
        // Deleting the payment returns the entry to 未決済, with an empty method and no settlement
        // date.
        Assert.Equal(("未決済", "", (DateTime?)null), (entry.SettlementStatus, entry.PaymentMethod, entry.SettlementDate));
        Assert.Null(DataService.LoadPayments().Single().InvoiceDocumentId);
    }

    [Fact]
    public void UpdatePaymentRefusesUnknownIdAndMovingOffInvoiceUnsettlesIt()
    {
        var customer = AddCustomer();
        var invoice = SaveInvoice(customer);
        long id = DataService.SavePayment(Payment(customer, invoice, 11000, Today));

        var unknown = Payment(customer, null, 11000, Today);
        // No payment has this id, so the update throws and the ledger still holds only the invoice
        // entry.
        unknown.Id = id + 100;
        Assert.Throws<InvalidOperationException>(() => DataService.UpdatePayment(unknown));
        Assert.Single(DataService.LoadEntries());

        // 請求書を指定しない: the invoice is un-settled and the payment books its own entry.
        var direct = Payment(customer, null, 11000, Today);
        direct.Id = id;
        // Same id with no invoice: the invoice is un-settled and the payment books its own entry,
        // giving two entries in all.
        DataService.UpdatePayment(direct);
        Assert.Equal("未決済", InvoiceEntry().SettlementStatus);
        long own = DataService.LoadPayment(id).BookEntryId!.Value;
        Assert.True(DataService.IsPaymentLinkedBookEntry(own));
        Assert.Equal(2, DataService.LoadEntries().Count);
    }

    [Fact]
    public void CreateReceiptFromPaymentSavesThenUpdatesOnSecondSave()
    {
        var customer = AddCustomer();
        DataService.SavePayment(Payment(customer, null, 5500, Today));

        // ReceiptWindow(paymentId, Payment) takes the payment's amount and method.
        var payment = DataService.LoadPayments().Single();
        // With no invoice present, the receipt takes its amount (5,500) and its method from the
        // payment.
        Assert.Empty(DataService.LoadInvoices());
        var receipt = Receipt(customer, Today, payment);
        Assert.Equal($"RCT-{Today.Year}-0001", receipt.ReceiptNumber);
        // The Id is written back because UpdateReceipt locates the row by it.
        receipt.Id = DataService.SaveReceipt(receipt);

        receipt.Note = "再発行";
        DataService.UpdateReceipt(receipt);

        var stored = DataService.LoadReceipts().Single();
        Assert.Equal((receipt.Id, payment.Id, 5500m, "現金", "お品代として", "再発行"),
            (stored.Id, stored.PaymentId!.Value, stored.Amount, stored.PaymentMethod, stored.Description, stored.Note));
        // Updating the receipt did not use up a number, so the next is 0002.
        Assert.Equal($"RCT-{Today.Year}-0002", DataService.GetNextReceiptNumber(Today));
    }

    [Fact]
    public void ReceiptListShowsNewestFirstOpensAndDeletes()
    {
        var customer = AddCustomer();
        var invoice = SaveInvoice(customer);
        DataService.SavePayment(Payment(customer, null, 5500, Today));
        var payment = DataService.LoadPayments().Single();
        // The invoice total, 11,000, is used because invoice?.TotalAmount is checked before the
        // payment amount.
        long fromInvoice = DataService.SaveReceipt(Receipt(customer, Today, invoice: invoice));
        long fromPayment = DataService.SaveReceipt(Receipt(customer, Today.AddDays(-1), payment));

        // The today-dated invoice receipt is listed ahead of the one dated yesterday.
        Assert.Equal(new[] { fromInvoice, fromPayment }, DataService.LoadReceipts().Select(r => r.Id));

        // 開く
        var opened = DataService.LoadReceipt(fromInvoice)!;
        Assert.Equal((invoice.Id, (long?)null, 11000m, "山田商店"),
            (opened.InvoiceDocumentId!.Value, opened.PaymentId, opened.Amount, opened.CustomerCompanyName));

        // 削除; the deleted id is then unknown: not found, and an update of it is refused.
        DataService.DeleteReceipt(fromInvoice);
        Assert.Equal(fromPayment, DataService.LoadReceipts().Single().Id);
        Assert.Null(DataService.LoadReceipt(fromInvoice));
        // opened still carries the deleted Id, so the update finds no row and throws.
        Assert.Throws<InvalidOperationException>(() => DataService.UpdateReceipt(opened));
    }

    [Fact]
    public void PaymentAndReceiptNumbersRestartEachYear()
    {
        var customer = AddCustomer();
        // The last day of a year, so the following day starts a new numbering year.
        var lastDay = new DateTime(2024, 12, 31);
        var payment = Payment(customer, null, 1100, lastDay);
        // Payment() numbers by Today, so the number is replaced with one for lastDay's year.
        payment.PaymentNumber = DataService.GetNextPaymentNumber(lastDay);
        DataService.SavePayment(payment);
        // A receipt takes its number from its own date, so no override is needed.
        DataService.SaveReceipt(Receipt(customer, lastDay));

        Assert.Equal("PAY-2024-0002", DataService.GetNextPaymentNumber(lastDay));
        // The next day falls in the new year, so the sequence restarts at 0001 even though the
        // earlier year has reached 0002.
        Assert.Equal("PAY-2025-0001", DataService.GetNextPaymentNumber(lastDay.AddDays(1)));
        Assert.Equal("RCT-2024-0002", DataService.GetNextReceiptNumber(lastDay));
        Assert.Equal("RCT-2025-0001", DataService.GetNextReceiptNumber(lastDay.AddDays(1)));
    }
}
