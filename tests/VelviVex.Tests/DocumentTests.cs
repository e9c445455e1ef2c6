/*
 * Covers the sales documents (estimates, deliveries and invoices) through DataService. The tests
 * check numbering, saving with a snapshot of company and customer details, updating, listing,
 * converting estimate → delivery → invoice, deleting, and refusing missing or wrong-type ids.
 * SaveMasters runs first in each test because Build reads the single customer, the single product
 * and the company settings to fill each document and its details. An invoice also keeps a ledger
 * entry with per-rate tax lines, which the tests follow through payment, update and deletion.
 */
using Xunit;

namespace VelviVex.Tests;

public class DocumentTests : TestData
{
    /// <summary>
    /// Issue date used wherever a test does not need its own.
    /// </summary>
    private static readonly DateTime Day = new(2025, 6, 10);

    private static void SaveMasters()
    {
        DataService.SaveCompanySettings(new CompanySettings
        {
            CompanyName = "山田商店",
            Address = "東京都千代田区1-1",
            InvoiceRegistrationNumber = "T1234567890123",
            BankName = "みどり銀行"
        });
        DataService.AddCustomer(new Customer
        {
            CompanyName = "株式会社青空",
            Honorific = "御中",
            PaymentTerms = "月末締め翌月末払い"
        });
        // Exactly one customer and one product are saved, as the Single calls in Build require.
        DataService.AddProduct(new Product { ProductName = "作業費", Unit = "式", UnitPrice = 1000, TaxRate = 10 });
    }

    // Builds the document as the windows' Save_Click does: the invoice rounds tax per rate, the
    // estimate and delivery per line.
    private static SalesDocument Build(
        string number, DateTime date, bool taxPerRate, params (decimal Qty, decimal Price, decimal Rate)[] lines)
    {
        var customer = DataService.LoadCustomers().Single();
        var product = DataService.LoadProducts().Single();
        var company = DataService.LoadCompanySettings()!;
        // Tax rounds half away from zero: 25.3 becomes 25 and 100.5 becomes 101.
        static decimal Tax(decimal amount, decimal rate) =>
            Math.Round(amount * rate / 100m, 0, MidpointRounding.AwayFromZero);

        // Each line amount is quantity × price rounded half away from zero. For example, 2.5 × 101
        // = 252.5 becomes 253.
        var details = lines.Select(l => new SalesDocumentDetail
        {
            ProductId = product.Id,
            Description = product.ProductName,
            Quantity = l.Qty,
            Unit = product.Unit,
            UnitPrice = l.Price,
            TaxRate = l.Rate,
            Amount = Math.Round(l.Qty * l.Price, 0, MidpointRounding.AwayFromZero),
            Note = ""
        }).ToList();
        var subtotal = details.Sum(d => d.Amount);
        // Per rate, each rate's summed amounts are taxed once; otherwise each line is taxed and
        // the results are summed. The two differ when fractions round: two 105 lines at 10% give
        // 11 + 11 = 22 per line but 21 per rate (210 × 10%).
        var tax = taxPerRate
            ? details.GroupBy(d => d.TaxRate).Sum(g => Tax(g.Sum(d => d.Amount), g.Key))
            : details.Sum(d => Tax(d.Amount, d.TaxRate));

        // Issuer and customer fields are copied into the document, and the test at 659 shows that
        // a later change to the masters does not reach a saved document.
        return new SalesDocument
        {
            DocumentNumber = number,
            CustomerId = customer.Id,
            IssueDate = date,
            Subject = customer.CompanyName + " 御見積",
            PaymentTerms = customer.PaymentTerms,
            Subtotal = subtotal,
            TaxAmount = tax,
            TotalAmount = subtotal + tax,
            Status = "Saved",
            CustomerCompanyName = customer.CompanyName,
            CustomerHonorific = customer.Honorific,
            IssuerCompanyName = company.CompanyName,
            IssuerAddress = company.Address,
            IssuerInvoiceRegistrationNumber = company.InvoiceRegistrationNumber,
            IssuerBankName = company.BankName,
            Details = details
        };
    }

    [Fact]
    public void CreateEstimateNeedsCompanySettingsSavesSnapshotAndUpdates()
    {
        // With no company settings the window refuses to save.
        Assert.Null(DataService.LoadCompanySettings());
        SaveMasters();

        // A year's first number ends in 0001, and saving a document makes the next one 0002.
        Assert.Equal("EST-2025-0001", DataService.GetNextEstimateNumber(Day));
        // The lines are 253 (2.5×101) and 3000, taxed per line as 25 + 240 = 265, for a total of
        // 3518.
        var id = DataService.SaveEstimate(Build("EST-2025-0001", Day, false, (2.5m, 101m, 10m), (3m, 1000m, 8m)));
        Assert.Equal("EST-2025-0002", DataService.GetNextEstimateNumber(Day));

        DataService.SaveCompanySettings(new CompanySettings { CompanyName = "新社名" });
        var saved = DataService.LoadEstimate(id)!;
        Assert.Equal(("山田商店", "T1234567890123", "株式会社青空", "御中", "月末締め翌月末払い"),
            (saved.IssuerCompanyName, saved.IssuerInvoiceRegistrationNumber, saved.CustomerCompanyName,
             saved.CustomerHonorific, saved.PaymentTerms));
        Assert.Equal(new[] { 253m, 3000m }, saved.Details.Select(d => d.Amount));
        Assert.Equal((3253m, 265m, 3518m), (saved.Subtotal, saved.TaxAmount, saved.TotalAmount));

        // Rebuilt after the settings change, so the update carries the new issuer name while
        // keeping the number. The total is 500 + 50 tax = 550.
        var edited = Build(saved.DocumentNumber, Day.AddDays(1), false, (1m, 500m, 10m));
        edited.Id = id;
        DataService.UpdateEstimate(edited);

        var updated = DataService.LoadEstimate(id)!;
        Assert.Equal(("EST-2025-0001", Day.AddDays(1), 550m, "新社名"),
            (updated.DocumentNumber, updated.IssueDate, updated.TotalAmount, updated.IssuerCompanyName));
        Assert.Equal(500m, Assert.Single(updated.Details).Amount);
    }

    [Fact]
    public void EstimateListOpensConvertsToDeliveryAndDeletes()
    {
        SaveMasters();
        var id = DataService.SaveEstimate(Build("EST-2025-0001", Day, false, (2m, 1000m, 10m)));

        var row = Assert.Single(DataService.LoadEstimates());
        Assert.Equal(("EST-2025-0001", "株式会社青空", 2200m), (row.DocumentNumber, row.CustomerCompanyName, row.TotalAmount));
        Assert.Equal(2m, Assert.Single(DataService.LoadEstimate(row.Id)!.Details).Quantity);

        // The delivery gets a DEL number, points back to the estimate through SourceDocumentId,
        // and repeats its total and issuer.
        var deliveryId = DataService.CreateDeliveryFromEstimate(row.Id, new DateTime(2025, 7, 1));
        var delivery = DataService.LoadDelivery(deliveryId);
        Assert.Equal(("DEL-2025-0001", (long?)id, new DateTime(2025, 7, 1), 2200m, "山田商店"),
            (delivery.DocumentNumber, delivery.SourceDocumentId, delivery.IssueDate, delivery.TotalAmount, delivery.IssuerCompanyName));
        Assert.Equal(2000m, Assert.Single(delivery.Details).Amount);

        // Deleting the estimate leaves the delivery made from it.
        DataService.DeleteEstimate(row.Id);
        Assert.Empty(DataService.LoadEstimates());
        Assert.Null(DataService.LoadEstimate(id));
        Assert.Single(DataService.LoadDeliveries());
    }

    [Fact]
    public void CreateDeliverySavesAndUpdates()
    {
        SaveMasters();
        var date = new DateTime(2025, 8, 5);

        Assert.Equal("DEL-2025-0001", DataService.GetNextDeliveryNumber(date));
        // 4 × 250 = 1000, plus 100 tax, gives 1100.
        var id = DataService.SaveDelivery(Build("DEL-2025-0001", date, false, (4m, 250m, 10m)));
        Assert.Equal("DEL-2025-0002", DataService.GetNextDeliveryNumber(date));

        var saved = DataService.LoadDelivery(id);
        Assert.Equal(("株式会社青空", "山田商店", 1100m), (saved.CustomerCompanyName, saved.IssuerCompanyName, saved.TotalAmount));
        Assert.Equal((4m, "式", 250m), (saved.Details[0].Quantity, saved.Details[0].Unit, saved.Details[0].UnitPrice));

        // 100 at 10% and 200 at 8% give tax 10 + 16 and a total of 326.
        var edited = Build(saved.DocumentNumber, date, false, (1m, 100m, 10m), (1m, 200m, 8m));
        edited.Id = id;
        DataService.UpdateDelivery(edited);

        var updated = DataService.LoadDelivery(id);
        Assert.Equal(("DEL-2025-0001", 326m), (updated.DocumentNumber, updated.TotalAmount));
        Assert.Equal(new[] { 100m, 200m }, updated.Details.Select(d => d.Amount));
    }

    [Fact]
    public void DeliveryListConvertsToInvoiceWhoseLedgerEntryAPaymentSettles()
    {
        SaveMasters();
        // Lines of 10000 at 10% and 5000 at 8% give tax 1000 + 400 and a total of 16400.
        var deliveryId = DataService.SaveDelivery(Build("DEL-2025-0001", Day, false, (1m, 10000m, 10m), (1m, 5000m, 8m)));

        var row = Assert.Single(DataService.LoadDeliveries());
        Assert.Equal(2, DataService.LoadDelivery(row.Id).Details.Count);

        var invoiceDate = new DateTime(2025, 9, 1);
        // Conversion creates the invoice together with its sales ledger entry, which is "未決済" and
        // 混合税率 because two rates are present.
        var invoiceId = DataService.CreateInvoiceFromDelivery(row.Id, invoiceDate);
        var invoice = DataService.LoadInvoice(invoiceId);
        Assert.Equal(("INV-2025-0001", (long?)deliveryId, invoiceDate, 16400m, 2),
            (invoice.DocumentNumber, invoice.SourceDocumentId, invoice.IssueDate, invoice.TotalAmount, invoice.Details.Count));

        var entry = Assert.Single(DataService.LoadEntries());
        Assert.Equal(("収入", "売上", invoiceDate, 16400m, 15000m, 1400m, "混合税率", "未決済"),
            (entry.Type, entry.Item, entry.Date, entry.Amount, entry.TaxExcludedAmount, entry.TaxAmount,
             entry.TaxCategory, entry.SettlementStatus));
        Assert.Contains("INV-2025-0001", entry.Note);
        Assert.True(DataService.IsInvoiceLinkedBookEntry(entry.Id));
        // There is one tax line per rate, carrying that rate's base and tax from the invoice.
        Assert.Equal(new (decimal?, decimal, decimal)[] { (10m, 10000m, 1000m), (8m, 5000m, 400m) },
            DataService.LoadBookEntryTaxDetails(entry.Id).Select(l => (l.TaxRate, l.TaxExcludedAmount, l.TaxAmount)));

        // 入金登録 against the invoice, as PaymentWindow builds it: no tax fields of its own.
        var customer = DataService.LoadCustomers().Single();
        var paidOn = new DateTime(2025, 9, 30);
        // Saving this payment updates the invoice's existing entry rather than adding one. The
        // status, settlement date and method change, while the amount stays 16400.
        DataService.SavePayment(new PaymentRecord
        {
            PaymentNumber = DataService.GetNextPaymentNumber(paidOn),
            InvoiceDocumentId = invoiceId,
            CustomerId = customer.Id,
            PaymentDate = paidOn,
            Amount = 16400m,
            PaymentMethod = "銀行振込",
            SettlementStatus = "決済済",
            CustomerCompanyName = customer.CompanyName
        });
        var settled = Assert.Single(DataService.LoadEntries());
        Assert.Equal(("決済済", (DateTime?)paidOn, "銀行振込", 16400m),
            (settled.SettlementStatus, settled.SettlementDate, settled.PaymentMethod, settled.Amount));

        // Deleting the delivery leaves the invoice made from it.
        DataService.DeleteDelivery(row.Id);
        Assert.Empty(DataService.LoadDeliveries());
        Assert.Null(DataService.LoadDelivery(row.Id));
        Assert.Single(DataService.LoadInvoices());
    }

    [Fact]
    public void CreateInvoiceKeepsOneSalesEntryThroughUpdate()
    {
        SaveMasters();
        var date = new DateTime(2025, 10, 1);

        Assert.Equal("INV-2025-0001", DataService.GetNextInvoiceNumber(date));
        // 3 × 1000 at 10% gives 3000 + 300 = 3300. The single-rate entry's category is "標準税率" with
        // rate 10.
        var id = DataService.SaveInvoice(Build("INV-2025-0001", date, true, (3m, 1000m, 10m)));
        Assert.Equal("INV-2025-0002", DataService.GetNextInvoiceNumber(date));

        var entry = Assert.Single(DataService.LoadEntries());
        Assert.Equal(("収入", "売上", 3300m, 3000m, 300m, "標準税率", (decimal?)10m),
            (entry.Type, entry.Item, entry.Amount, entry.TaxExcludedAmount, entry.TaxAmount, entry.TaxCategory, entry.TaxRate));
        Assert.True(DataService.IsInvoiceLinkedBookEntry(entry.Id));

        var edited = Build("INV-2025-0001", date.AddDays(5), true, (2m, 1000m, 8m));
        edited.Id = id;
        // Updating keeps the same entry id and rewrites it: 2 × 1000 at 8% gives 2000 + 160 =
        // 2160, with the new date and one 8% line.
        DataService.UpdateInvoice(edited);

        var updated = Assert.Single(DataService.LoadEntries());
        Assert.Equal((entry.Id, 2160m, "軽減税率", (decimal?)8m, date.AddDays(5)),
            (updated.Id, updated.Amount, updated.TaxCategory, updated.TaxRate, updated.Date));
        var line = Assert.Single(DataService.LoadBookEntryTaxDetails(updated.Id));
        Assert.Equal((2000m, 160m, 2160m), (line.TaxExcludedAmount, line.TaxAmount, line.GrossAmount));
        Assert.Equal("INV-2025-0001", DataService.LoadInvoice(id).DocumentNumber);
    }

    [Fact]
    public void InvoiceListOpensAndDeletesWithItsLedgerEntry()
    {
        SaveMasters();
        // 1000 at 10% and 1000 at 8% give tax 100 + 80 and a total of 2180.
        DataService.SaveInvoice(Build("INV-2025-0001", Day, true, (1m, 1000m, 10m), (1m, 1000m, 8m)));

        var row = Assert.Single(DataService.LoadInvoices());
        Assert.Equal(("INV-2025-0001", "株式会社青空", 2180m), (row.DocumentNumber, row.CustomerCompanyName, row.TotalAmount));
        Assert.Equal(2, DataService.LoadInvoice(row.Id).Details.Count);
        var entryId = Assert.Single(DataService.LoadEntries()).Id;

        // Deleting the invoice also removes its ledger entry and that entry's tax lines.
        DataService.DeleteInvoice(row.Id);
        Assert.Empty(DataService.LoadInvoices());
        Assert.Null(DataService.LoadInvoice(row.Id));
        Assert.Empty(DataService.LoadEntries());
        Assert.Empty(DataService.LoadBookEntryTaxDetails(entryId));
    }

    [Fact]
    public void NumbersRunPerTypeAndRestartEachYear()
    {
        SaveMasters();
        var y24 = new DateTime(2024, 12, 31);
        var y25 = new DateTime(2025, 1, 1);

        // This estimate is saved under the explicit number 0009, and the next estimate number is
        // 0010. Numbering continues from the saved number rather than from a count of documents.
        var estimateId = DataService.SaveEstimate(Build("EST-2024-0009", y24, false, (1m, 100m, 10m)));
        DataService.SaveDelivery(Build(DataService.GetNextDeliveryNumber(y24), y24, false, (1m, 100m, 10m)));
        DataService.SaveInvoice(Build(DataService.GetNextInvoiceNumber(y24), y24, true, (1m, 100m, 10m)));

        // Each type keeps its own sequence, and a 2025 date starts each one at 0001.
        Assert.Equal(
            new[] { "EST-2024-0010", "DEL-2024-0002", "INV-2024-0002", "EST-2025-0001", "DEL-2025-0001", "INV-2025-0001" },
            new[]
            {
                DataService.GetNextEstimateNumber(y24), DataService.GetNextDeliveryNumber(y24), DataService.GetNextInvoiceNumber(y24),
                DataService.GetNextEstimateNumber(y25), DataService.GetNextDeliveryNumber(y25), DataService.GetNextInvoiceNumber(y25)
            });

        // Conversions number in the year of the date they are given.
        var deliveryId = DataService.CreateDeliveryFromEstimate(estimateId, y24);
        Assert.Equal("DEL-2024-0002", DataService.LoadDelivery(deliveryId).DocumentNumber);
        // The same estimate converts a second time, and the new delivery gets its own number.
        Assert.Equal("DEL-2025-0001", DataService.LoadDelivery(DataService.CreateDeliveryFromEstimate(estimateId, y25)).DocumentNumber);
        // The invoice conversion gets 0002 because INV-2024-0001 was saved above.
        Assert.Equal("INV-2024-0002", DataService.LoadInvoice(DataService.CreateInvoiceFromDelivery(deliveryId, y24)).DocumentNumber);
    }

    [Fact]
    public void MissingOrWrongTypeDocumentsAreRefusedAndNothingChanges()
    {
        SaveMasters();
        var deliveryId = DataService.SaveDelivery(Build("DEL-2025-0001", Day, false, (1m, 100m, 10m)));
        // Id 999 belongs to no document, while the second build takes the delivery's id.
        var missing = Build("X", Day, true, (1m, 100m, 10m), (1m, 100m, 8m));
        missing.Id = 999;
        var delivery = Build("X", Day, true, (1m, 100m, 10m), (1m, 100m, 8m));
        delivery.Id = deliveryId;

        Assert.Throws<InvalidOperationException>(() => DataService.UpdateEstimate(missing));
        Assert.Throws<InvalidOperationException>(() => DataService.UpdateDelivery(missing));
        Assert.Throws<InvalidOperationException>(() => DataService.UpdateInvoice(missing));
        Assert.Throws<InvalidOperationException>(() => DataService.DeleteDelivery(999));
        Assert.Throws<InvalidOperationException>(() => DataService.CreateInvoiceFromDelivery(999, Day));

        // A delivery's id is not an estimate's or an invoice's.
        Assert.Throws<InvalidOperationException>(() => DataService.UpdateEstimate(delivery));
        Assert.Throws<InvalidOperationException>(() => DataService.UpdateInvoice(delivery));
        Assert.Throws<InvalidOperationException>(() => DataService.DeleteEstimate(deliveryId));
        Assert.Throws<InvalidOperationException>(() => DataService.DeleteInvoice(deliveryId));
        Assert.Throws<InvalidOperationException>(() => DataService.CreateDeliveryFromEstimate(deliveryId, Day));

        // After all the refused calls, the delivery keeps its 100 + 10 = 110 and its one line, and
        // no estimate, invoice or entry exists.
        var kept = Assert.Single(DataService.LoadDeliveries());
        Assert.Equal(110m, kept.TotalAmount);
        Assert.Single(DataService.LoadDelivery(deliveryId).Details);
        Assert.Empty(DataService.LoadEstimates());
        Assert.Empty(DataService.LoadInvoices());
        Assert.Empty(DataService.LoadEntries());
    }

    [Fact]
    public void MixedRateInvoiceEntryHasOneTaxLinePerRateAddingUpToTheInvoiceTax()
    {
        SaveMasters();
        // Tax per rate rounds half up: 100.5 -> 101 and 160.4 -> 160, 261 in all. The ledger lines
        // floor each rate (100 + 160) and give the difference to the rate with the larger base.
        DataService.SaveInvoice(Build("INV-2025-0001", Day, true, (1m, 1005m, 10m), (1m, 2005m, 8m)));

        var entry = Assert.Single(DataService.LoadEntries());
        // The header takes the invoice figures: 1005 + 2005 + 261 = 3271, tax 261, and no single
        // rate.
        Assert.Equal(("混合税率", (decimal?)null, 3271m, 261m), (entry.TaxCategory, entry.TaxRate, entry.Amount, entry.TaxAmount));
        // Each line's gross is its base plus its tax, 1005 + 100 = 1105 and 2005 + 161 = 2166,
        // which together make the entry's 3271.
        Assert.Equal(
            new (int, string, decimal?, decimal, decimal, decimal)[]
            {
                (1, "標準税率", 10m, 1005m, 100m, 1105m),
                (2, "軽減税率", 8m, 2005m, 161m, 2166m)
            },
            DataService.LoadBookEntryTaxDetails(entry.Id)
                .Select(l => (l.LineNo, l.TaxCategory, l.TaxRate, l.TaxExcludedAmount, l.TaxAmount, l.GrossAmount)));
    }

    [Fact]
    public void EachInvoiceKeepsItsOwnSingleEntryAcrossUpdates()
    {
        SaveMasters();
        DataService.SaveInvoice(Build("INV-2025-0001", Day, true, (1m, 1000m, 10m)));
        // 2000 at 10% and 1000 at 8% make a mixed entry with two lines before the update.
        var second = DataService.SaveInvoice(Build("INV-2025-0002", Day, true, (1m, 2000m, 10m), (1m, 1000m, 8m)));

        var edited = Build("INV-2025-0002", Day, true, (1m, 3000m, 10m));
        edited.Id = second;
        DataService.UpdateInvoice(edited);
        // Updating twice with the same data still leaves one entry per invoice.
        DataService.UpdateInvoice(edited);

        var entries = DataService.LoadEntries().OrderBy(e => e.Amount).ToList();
        // The first invoice comes to 1000 + 100 = 1100 and the edited second to 3000 + 300 = 3300.
        // The edit also reduced the second entry to one tax line.
        Assert.Equal(new[] { 1100m, 3300m }, entries.Select(e => e.Amount));
        Assert.All(entries, e => Assert.True(DataService.IsInvoiceLinkedBookEntry(e.Id)));
        Assert.All(entries, e => Assert.Single(DataService.LoadBookEntryTaxDetails(e.Id)));
    }
}
