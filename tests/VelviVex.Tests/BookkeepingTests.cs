/*
 * Checks the bookkeeping side of DataService: registering entries with their per-rate tax lines,
 * editing and deleting them, and telling invoice-linked and payment-linked entries apart. It also
 * covers the yearly, per-item, per-rate, carry-forward and budget figures that summary windows
 * compute. The two helpers build 10% and 混合税率 entries by calling AddEntry and then
 * SaveBookEntryTaxDetails under the id AddEntry set. Each test recomputes a window's totals with
 * LINQ over LoadEntries and asserts worked figures. A change to the 10/110 floor rounding in Add
 * therefore moves the expected taxes.
 */
using System.Globalization;
using Xunit;

namespace VelviVex.Tests;

public class BookkeepingTests : TestData
{
    /// <summary>
    /// Registers a single-rate 10% entry the way NewEntryWindow does: AddEntry, then one tax line
    /// under the id AddEntry set.
    /// </summary>
    private static BookEntry Add(DateTime date, string type, string item, decimal amount, string status = "決済済")
    {
        // Takes the tax inside the 10% gross, floored. For example, 1,100 gives
        // floor(11000/110)=100 and 50,000 gives floor(4545.45…)=4545.
        var tax = Math.Floor(amount * 10m / 110m);
        var entry = new BookEntry
        {
            Date = date, Type = type, Item = item, Amount = amount,
            TaxExcludedAmount = amount - tax, TaxAmount = tax,
            TaxCategory = "標準税率 10%", TaxRate = 10m, PaymentMethod = "現金",
            SettlementDate = status == "決済済" ? date : null, SettlementStatus = status
        };
        DataService.AddEntry(entry);
        DataService.SaveBookEntryTaxDetails(entry.Id, new List<BookEntryTaxDetail>
        {
            new() { LineNo = 1, TaxCategory = "標準税率 10%", TaxRate = 10m, GrossAmount = amount, TaxExcludedAmount = amount - tax, TaxAmount = tax }
        });
        return entry;
    }

    /// <summary>NewEntryWindow's 混合税率 entry: 1,080 split as 550 at 10% and 530 at 8%.</summary>
    private static BookEntry AddMixed(DateTime date, string type, string item)
    {
        // The header figures are fixed to match the two lines: 550+530=1080, 500+491=991 and
        // 50+39=89. TaxRate is null because no single rate applies.
        var entry = new BookEntry
        {
            Date = date, Type = type, Item = item, Amount = 1080m,
            TaxExcludedAmount = 991m, TaxAmount = 89m, TaxCategory = "混合税率", TaxRate = null,
            PaymentMethod = "現金", SettlementDate = date, SettlementStatus = "決済済"
        };
        DataService.AddEntry(entry);
        DataService.SaveBookEntryTaxDetails(entry.Id, new List<BookEntryTaxDetail>
        {
            new() { LineNo = 1, TaxCategory = "標準税率 10%", TaxRate = 10m, GrossAmount = 550m, TaxExcludedAmount = 500m, TaxAmount = 50m },
            new() { LineNo = 2, TaxCategory = "軽減税率 8%", TaxRate = 8m, GrossAmount = 530m, TaxExcludedAmount = 491m, TaxAmount = 39m }
        });
        return entry;
    }

    [Fact]
    public void NewEntryStoresTheEntryAndItsMixedRateLinesUnderItsNewId()
    {
        DataService.AddItem("支出", "消耗品費");
        Assert.Equal(new[] { "消耗品費" }, DataService.LoadItems("支出"));
        // The first payment method is asserted to be "現金" without any being added here.
        Assert.Equal("現金", DataService.LoadPaymentMethods()[0]);

        var first = Add(new DateTime(2024, 3, 1), "支出", "消耗品費", 1100m);
        var mixed = AddMixed(new DateTime(2024, 3, 2), "支出", "消耗品費");

        // AddEntry gives each new entry its own positive id.
        Assert.True(first.Id > 0);
        Assert.NotEqual(first.Id, mixed.Id);

        var stored = Assert.Single(DataService.LoadEntries(), x => x.Id == mixed.Id);
        Assert.Equal(("混合税率", (decimal?)null, 1080m, 991m, 89m),
            (stored.TaxCategory, stored.TaxRate, stored.Amount, stored.TaxExcludedAmount, stored.TaxAmount));

        var lines = DataService.LoadBookEntryTaxDetails(mixed.Id);
        Assert.Equal(2, lines.Count);
        Assert.Equal((1, 10m, 550m, 500m, 50m), (lines[0].LineNo, lines[0].TaxRate!.Value, lines[0].GrossAmount, lines[0].TaxExcludedAmount, lines[0].TaxAmount));
        Assert.Equal((2, 8m, 530m, 491m, 39m), (lines[1].LineNo, lines[1].TaxRate!.Value, lines[1].GrossAmount, lines[1].TaxExcludedAmount, lines[1].TaxAmount));

        var firstLine = Assert.Single(DataService.LoadBookEntryTaxDetails(first.Id));
        // The single 10% line holds 1,100 with tax floor(11000/110)=100.
        Assert.Equal((1100m, 100m), (firstLine.GrossAmount, firstLine.TaxAmount));
    }

    [Fact]
    public void HistoryListsTheYearAndEditsAndDeletesManualEntries()
    {
        var kept = Add(new DateTime(2024, 1, 5), "支出", "消耗品費", 1100m);
        var edited = AddMixed(new DateTime(2024, 2, 5), "支出", "消耗品費");
        Add(new DateTime(2023, 12, 31), "支出", "消耗品費", 2200m);

        // Sorted newest date first, then by id; the 2023 entry falls outside the year.
        var history = DataService.LoadEntries().Where(x => x.Date.Year == 2024)
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.Id).ToList();
        Assert.Equal(new[] { edited.Id, kept.Id }, history.Select(x => x.Id));

        // 編集: a manual entry is neither invoice- nor payment-linked, so the window saves it.
        Assert.False(DataService.IsInvoiceLinkedBookEntry(edited.Id));
        Assert.False(DataService.IsPaymentLinkedBookEntry(edited.Id));
        // No SettlementDate is set here, and the reload shows it as null after UpdateEntry.
        var update = new BookEntry
        {
            Id = edited.Id, Date = new DateTime(2024, 2, 6), Type = "支出", Item = "消耗品費", Amount = 1080m,
            TaxExcludedAmount = 1000m, TaxAmount = 80m, TaxCategory = "軽減税率 8%", TaxRate = 8m,
            PaymentMethod = "銀行振込", SettlementStatus = "未決済", SettlementDueDate = new DateTime(2024, 2, 29)
        };
        DataService.UpdateEntry(update);
        // Saving the edited line replaces the two mixed lines with one 8% line, as Assert.Single
        // below shows.
        DataService.SaveBookEntryTaxDetails(update.Id, new List<BookEntryTaxDetail>
        {
            new() { LineNo = 1, TaxCategory = "軽減税率 8%", TaxRate = 8m, GrossAmount = 1080m, TaxExcludedAmount = 1000m, TaxAmount = 80m }
        });

        var reloaded = DataService.LoadEntries().Single(x => x.Id == edited.Id);
        Assert.Equal(("軽減税率 8%", (decimal?)8m, 80m, "銀行振込", "未決済", (DateTime?)null, new DateTime(2024, 2, 6)),
            (reloaded.TaxCategory, reloaded.TaxRate, reloaded.TaxAmount, reloaded.PaymentMethod, reloaded.SettlementStatus, reloaded.SettlementDate, reloaded.Date));
        var line = Assert.Single(DataService.LoadBookEntryTaxDetails(edited.Id));
        Assert.Equal(8m, line.TaxRate);

        // 削除 removes the entry and its tax lines, and nothing else.
        DataService.DeleteEntry(edited.Id);
        Assert.DoesNotContain(DataService.LoadEntries(), x => x.Id == edited.Id);
        Assert.Empty(DataService.LoadBookEntryTaxDetails(edited.Id));
        // Two entries remain: kept and the 2023 entry.
        Assert.Equal(2, DataService.LoadEntries().Count);
        Assert.Single(DataService.LoadBookEntryTaxDetails(kept.Id));

        // Excel and print stay open during the trial and close once it has ended.
        Assert.True(LicenseService.CanUseFullFeatures());
        // Writing a date 60 days back, as yyyy-MM-dd in invariant culture, into trial.dat under
        // Folder is enough for CanUseFullFeatures to return false.
        File.WriteAllText(Path.Combine(Folder, "RalrofenBusinessLicense", "trial.dat"),
            DateTime.Today.AddDays(-60).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Assert.False(LicenseService.CanUseFullFeatures());
    }

    [Fact]
    public void InvoiceAndDirectPaymentEntriesAreRecognisedAsLinked()
    {
        var invoice = new SalesDocument
        {
            DocumentNumber = "INV-2024-0001", IssueDate = new DateTime(2024, 4, 1), CustomerCompanyName = "取引先",
            Subtotal = 10000m, TaxAmount = 1000m, TotalAmount = 11000m,
            Details = { new SalesDocumentDetail { Description = "作業", Quantity = 1, UnitPrice = 10000m, Amount = 10000m, TaxRate = 10m } }
        };
        // Saving an invoice creates one ledger entry, the only one at this point.
        DataService.SaveInvoice(invoice);
        var invoiceEntry = Assert.Single(DataService.LoadEntries());

        var paymentId = DataService.SavePayment(new PaymentRecord
        {
            PaymentNumber = "PAY-2024-0001", PaymentDate = new DateTime(2024, 4, 2), Amount = 5500m,
            TaxExcludedAmount = 5000m, TaxAmount = 500m, TaxCategory = "標準税率 10%", TaxRate = 10m,
            PaymentMethod = "現金", SettlementStatus = "決済済"
        });
        // SavePayment returns the payment's id, and the loaded payment carries the id of the
        // ledger entry linked to it.
        var paymentEntryId = DataService.LoadPayment(paymentId).BookEntryId!.Value;

        // The two links are exclusive: each entry answers true only for its own source.
        Assert.True(DataService.IsInvoiceLinkedBookEntry(invoiceEntry.Id));
        Assert.False(DataService.IsPaymentLinkedBookEntry(invoiceEntry.Id));
        Assert.True(DataService.IsPaymentLinkedBookEntry(paymentEntryId));
        Assert.False(DataService.IsInvoiceLinkedBookEntry(paymentEntryId));
    }

    [Fact]
    public void ItemSummaryTotalsOneItemPerMonthOfTheYear()
    {
        DataService.AddItem("支出", "消耗品費");
        DataService.AddItem("支出", "通信費");
        // Items come back in the order they were added.
        Assert.Equal(new[] { "消耗品費", "通信費" }, DataService.LoadItems("支出"));

        Add(new DateTime(2024, 3, 1), "支出", "消耗品費", 1100m);
        Add(new DateTime(2024, 3, 20), "支出", "消耗品費", 2200m);
        Add(new DateTime(2024, 5, 1), "支出", "消耗品費", 550m);
        Add(new DateTime(2024, 3, 1), "支出", "通信費", 3300m);
        Add(new DateTime(2023, 3, 1), "支出", "消耗品費", 9900m);
        Add(new DateTime(2024, 3, 1), "収入", "消耗品費", 770m);

        var entries = DataService.LoadEntries()
            .Where(x => x.Date.Year == 2024 && x.Type == "支出" && x.Item == "消耗品費").ToList();
        // Produces one sum per month, with index 0 for January; a month with no entry gives 0.
        var months = Enumerable.Range(1, 12)
            .Select(m => entries.Where(x => x.Date.Month == m).Sum(x => x.Amount)).ToArray();

        // March is 1100+2200=3300 and May (index 4) is 550. The 2023 entry and the 収入 entry under
        // the same item are excluded, so the year totals 3850.
        Assert.Equal(3300m, months[2]);
        Assert.Equal(550m, months[4]);
        Assert.Equal(3850m, months.Sum());
        // Taxes are 100+200+50=350 and excluded amounts 1000+2000+500=3500.
        Assert.Equal(350m, entries.Sum(x => x.TaxAmount));
        Assert.Equal(3500m, entries.Sum(x => x.TaxExcludedAmount));
    }

    [Fact]
    public void AnnualSummarySplitsIncomeByStatusAndRunsTheBalanceToYearEnd()
    {
        DataService.SaveYearOpeningBalance(2024, 100000m);
        Add(new DateTime(2024, 1, 10), "収入", "売上", 50000m);
        Add(new DateTime(2024, 2, 10), "収入", "売上", 22000m, "未決済");
        Add(new DateTime(2024, 2, 11), "収入", "売上", 11000m, "決済不能");
        Add(new DateTime(2024, 1, 20), "支出", "消耗品費", 30000m);
        Add(new DateTime(2023, 6, 1), "収入", "売上", 99000m);
        // The bad debt and its recoveries are saved directly, with no BookEntryId, so the entries
        // list is unaffected.
        var badDebt = new BadDebtRecord { BadDebtDate = new DateTime(2024, 6, 1), GrossAmount = 11000m, TaxExcludedAmount = 10000m, TaxAmount = 1000m };
        DataService.SaveBadDebtRecord(badDebt);
        DataService.SaveBadDebtRecoveryRecord(new BadDebtRecoveryRecord { BadDebtRecordId = badDebt.Id, RecoveryDate = new DateTime(2024, 9, 1), GrossAmount = 5500m, TaxExcludedAmount = 5000m, TaxAmount = 500m });
        // This recovery is dated 2025, so it falls outside the 2024 recovery totals below.
        DataService.SaveBadDebtRecoveryRecord(new BadDebtRecoveryRecord { BadDebtRecordId = badDebt.Id, RecoveryDate = new DateTime(2025, 1, 5), GrossAmount = 2200m, TaxAmount = 200m });

        var year = DataService.LoadEntries().Where(x => x.Date.Year == 2024).ToList();
        var income = year.Where(x => x.Type == "収入").ToList();
        var expense = year.Where(x => x.Type == "支出").Sum(x => x.Amount);
        var opening = DataService.LoadYearOpeningBalance(2024) ?? 0;

        // Income counts all three statuses: 50000+22000+11000=83000, with taxes
        // 4545+2000+1000=7545. The 2023 sale is excluded.
        Assert.Equal(83000m, income.Sum(x => x.Amount));
        Assert.Equal(7545m, income.Sum(x => x.TaxAmount));
        Assert.Equal(50000m, income.Where(x => x.SettlementStatus == "決済済").Sum(x => x.Amount));
        Assert.Equal(22000m, income.Where(x => x.SettlementStatus == "未決済").Sum(x => x.Amount));
        Assert.Equal(11000m, income.Where(x => x.SettlementStatus == "決済不能").Sum(x => x.Amount));
        Assert.Equal(30000m, expense);
        // The balance is opening 100000 + income 83000 − expense 30000 = 153000, and it includes
        // the unsettled and "決済不能" income.
        Assert.Equal(153000m, opening + income.Sum(x => x.Amount) - expense);

        Assert.Equal(1000m, DataService.LoadBadDebtRecords().Where(x => x.BadDebtDate.Year == 2024).Sum(x => x.TaxAmount));
        var recovered = DataService.LoadBadDebtRecoveryRecords().Where(x => x.RecoveryDate.Year == 2024).ToList();
        Assert.Equal((5500m, 500m), (recovered.Sum(x => x.GrossAmount), recovered.Sum(x => x.TaxAmount)));
    }

    [Fact]
    public void TaxRateSummarySplitsMixedEntriesByTheirLines()
    {
        AddMixed(new DateTime(2024, 7, 1), "収入", "売上");
        Add(new DateTime(2024, 7, 2), "収入", "売上", 2200m);
        AddMixed(new DateTime(2023, 7, 1), "収入", "売上");

        // As TaxRateAnnualSummaryWindow: a mixed entry counts through its lines, any other by itself.
        var byRate = new Dictionary<decimal, (decimal Gross, decimal Tax)>();
        foreach (var e in DataService.LoadEntries().Where(x => x.Date.Year == 2024))
        {
            // A 混合税率 entry contributes one part per tax line, and any other entry contributes its
            // header. The header's TaxRate.Value would throw if that rate were null.
            var parts = e.TaxCategory == "混合税率"
                ? DataService.LoadBookEntryTaxDetails(e.Id).Select(d => (d.TaxRate!.Value, d.GrossAmount, d.TaxAmount))
                : new[] { (e.TaxRate!.Value, e.Amount, e.TaxAmount) };
            foreach (var (rate, gross, tax) in parts)
            {
                // GetValueOrDefault gives (0, 0) the first time a rate is seen.
                var sum = byRate.GetValueOrDefault(rate);
                byRate[rate] = (sum.Gross + gross, sum.Tax + tax);
            }
        }

        // At 10%, 550 from the mixed lines plus 2200 gives 2750, with tax 50+200=250. At 8% the
        // figures are the mixed 530 and 39. The 2023 mixed entry is excluded.
        Assert.Equal((2750m, 250m), byRate[10m]);
        Assert.Equal((530m, 39m), byRate[8m]);
    }

    [Fact]
    public void CarryForwardRunsTheSavedOpeningBalanceThroughTheYearsMonths()
    {
        DataService.SaveYearOpeningBalance(2023, 5000m);
        DataService.SaveYearOpeningBalance(2024, 100000m);
        Assert.Equal(100000m, DataService.LoadYearOpeningBalance(2024));
        // Resaving a year overwrites its balance and leaves other years unchanged.
        DataService.SaveYearOpeningBalance(2024, 80000m);
        Assert.Equal(80000m, DataService.LoadYearOpeningBalance(2024));
        Assert.Equal(5000m, DataService.LoadYearOpeningBalance(2023));

        Add(new DateTime(2024, 1, 15), "収入", "売上", 20000m);
        Add(new DateTime(2024, 3, 15), "支出", "消耗品費", 5000m);
        Add(new DateTime(2025, 1, 15), "支出", "消耗品費", 7000m);

        var entries = DataService.LoadEntries();
        // The carry starts from the last saved 80000, not the first 100000.
        var carry = DataService.LoadYearOpeningBalance(2024) ?? 0;
        var monthEnds = new List<decimal>();
        for (int month = 1; month <= 12; month++)
        {
            var inMonth = entries.Where(x => x.Date.Year == 2024 && x.Date.Month == month).ToList();
            // Month-end carry = previous carry + that month's income − expense. January is
            // 80000+20000=100000, February is unchanged and March is 100000−5000=95000. The 2025
            // expense never enters.
            carry += inMonth.Where(x => x.Type == "収入").Sum(x => x.Amount) - inMonth.Where(x => x.Type == "支出").Sum(x => x.Amount);
            monthEnds.Add(carry);
        }

        Assert.Equal(new[] { 100000m, 100000m, 95000m }, monthEnds.Take(3));
        Assert.Equal(95000m, monthEnds[11]);
    }

    [Fact]
    public void BudgetsAreSavedPerYearTypeAndItemAndReplacedOnResave()
    {
        DataService.AddItem("支出", "消耗品費");
        DataService.AddItem("支出", "通信費");
        Assert.Equal("消耗品費", DataService.LoadItems("支出")[0]);
        // With nothing saved, budgets load as an empty dictionary and the opening balance as null.
        Assert.Empty(DataService.LoadBudgets(2024, "支出", "消耗品費"));
        Assert.Null(DataService.LoadYearOpeningBalance(2024));

        // BudgetWindow saves all twelve months of its grid.
        var months = Enumerable.Range(1, 12).ToDictionary(m => m, m => 1000m * m);
        // Saving a second item first checks that saves are kept apart by item.
        DataService.SaveBudgets(2024, "支出", "通信費", Enumerable.Range(1, 12).ToDictionary(m => m, _ => 300m));
        DataService.SaveBudgets(2024, "支出", "消耗品費", months);
        Assert.Equal(months, DataService.LoadBudgets(2024, "支出", "消耗品費"));

        // A month set to 0 is still stored, since the reload has all 12 months.
        months[4] = 0m;
        months[12] = 50000m;
        DataService.SaveBudgets(2024, "支出", "消耗品費", months);
        var reloaded = DataService.LoadBudgets(2024, "支出", "消耗品費");
        Assert.Equal(12, reloaded.Count);
        Assert.Equal((0m, 50000m, 3000m), (reloaded[4], reloaded[12], reloaded[3]));

        // Resaving 消耗品費 leaves 通信費 at 300 each month, and another year or type has no budget.
        Assert.All(DataService.LoadBudgets(2024, "支出", "通信費").Values, v => Assert.Equal(300m, v));
        Assert.Empty(DataService.LoadBudgets(2025, "支出", "消耗品費"));
        Assert.Empty(DataService.LoadBudgets(2024, "収入", "消耗品費"));
    }

    [Fact]
    public void BudgetComparisonSetsEveryMatchingEntryAgainstTheMonthsBudget()
    {
        DataService.AddItem("支出", "消耗品費");
        // Only January and February get a budget, so GetValueOrDefault turns the other months into
        // 0.
        DataService.SaveBudgets(2024, "支出", "消耗品費", new Dictionary<int, decimal> { [1] = 10000m, [2] = 5000m });
        Add(new DateTime(2024, 1, 5), "支出", "消耗品費", 7000m);
        Add(new DateTime(2024, 1, 25), "支出", "消耗品費", 5000m, "未決済");
        Add(new DateTime(2024, 1, 5), "支出", "通信費", 4000m);
        Add(new DateTime(2023, 2, 5), "支出", "消耗品費", 4000m);

        var item = DataService.LoadItems("支出")[0];
        var budgets = DataService.LoadBudgets(2024, "支出", item);
        var entries = DataService.LoadEntries();
        // Actuals sum each matching entry whatever its status, including the "未決済" one.
        var rows = Enumerable.Range(1, 12).Select(m => (
            Budget: budgets.GetValueOrDefault(m),
            Actual: entries.Where(e => e.Date.Year == 2024 && e.Date.Month == m && e.Type == "支出" && e.Item == item).Sum(e => e.Amount)))
            .ToList();

        // January's actual is 7000+5000=12000 against a budget of 10000. February has a budget of
        // 5000 but its only entry is from 2023, so its actual is 0. The year comes to
        // 12000−15000=−3000.
        Assert.Equal((10000m, 12000m), rows[0]);
        Assert.Equal((5000m, 0m), rows[1]);
        Assert.Equal(-3000m, rows.Sum(r => r.Actual) - rows.Sum(r => r.Budget));
    }
}
