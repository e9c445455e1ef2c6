/*
 * Exercises the bad-debt flow against DataService. An income entry whose SettlementStatus is
 * "決済不能" becomes a write-off candidate, and writing it off copies the entry's header figures and
 * tax lines into a BadDebtRecord. Recoveries then record repayments per rate against that record.
 * The private helpers at the bottom are chained in that order: SaveIncome, then Candidates, then
 * WriteOff, then Recover. Each save stores a header first and then its lines under the id that
 * save assigned. LeftToRecover derives what is still outstanding from the saved headers and lines.
 */
using Xunit;

namespace VelviVex.Tests;

public class BadDebtTests : TestData
{
    /// <summary>
    /// Sale date given to every entry SaveIncome creates in these tests; WrittenOff is the
    /// write-off date unless a test passes its own.
    /// </summary>
    private static readonly DateTime Sold = new(2025, 3, 10);
    private static readonly DateTime WrittenOff = new(2025, 6, 30);

    [Fact]
    public void WriteOffTakesUndeliverableIncomeOffCandidatesAndCopiesItsRateLines()
    {
        // 550 at 10% plus 530 at 8% make a 混合税率 entry of 1,080. The second entry is settled
        // ("決済済"), so it must not show up as a candidate.
        var mixed = SaveIncome(Sold, "決済不能", 550m, 530m);
        SaveIncome(Sold, "決済済", 1100m);

        Assert.Equal(new[] { mixed.Id }, Candidates().Select(x => x.Id));

        var record = WriteOff(Candidates().Single(), WrittenOff, "倒産");

        // The written-off entry drops out because Candidates excludes any entry id already held by
        // a bad-debt record.
        Assert.Empty(Candidates());
        // The record's lines are the entry's lines renumbered from 1. For 550, tax is
        // floor(550×10/110)=50 and the excluded amount 500; for 530, tax is floor(530×8/108)=39
        // and the excluded amount 491.
        var lines = DataService.LoadBadDebtTaxDetails(record.Id);
        Assert.Equal(2, lines.Count);
        Assert.Equal((1, 10m, 550m, 500m, 50m),
            (lines[0].LineNo, lines[0].TaxRate, lines[0].GrossAmount, lines[0].TaxExcludedAmount, lines[0].TaxAmount));
        Assert.Equal((2, 8m, 530m, 491m, 39m),
            (lines[1].LineNo, lines[1].TaxRate, lines[1].GrossAmount, lines[1].TaxExcludedAmount, lines[1].TaxAmount));
    }

    [Fact]
    public void BadDebtHistoryShowsEachWriteOffWithTheEntrysFiguresNewestFirst()
    {
        var mixed = SaveIncome(Sold, "決済不能", 550m, 530m);
        WriteOff(Candidates().Single(), WrittenOff, "倒産");
        // Candidates().Single() works here because the mixed entry is already excluded as written
        // off.
        var standard = SaveIncome(Sold, "決済不能", 2200m);
        // This write-off is dated 2025-05-01, earlier than WrittenOff, so after the descending
        // sort the mixed debt comes first even though it was saved first.
        WriteOff(Candidates().Single(), new DateTime(2025, 5, 1), "");

        // BadDebtHistoryWindow: newest bad-debt date first.
        var history = DataService.LoadBadDebtRecords()
            .OrderByDescending(x => x.BadDebtDate).ThenByDescending(x => x.Id).ToList();

        Assert.Equal(2, history.Count);
        var first = history[0];
        // A mixed write-off keeps the entry's 混合税率 category and its null TaxRate. Its header sums
        // are 550+530=1080, 500+491=991 and 50+39=89.
        Assert.Equal((mixed.Id, WrittenOff, 1080m, 991m, 89m, "混合税率", "倒産"),
            (first.BookEntryId, first.BadDebtDate, first.GrossAmount, first.TaxExcludedAmount, first.TaxAmount,
             first.TaxCategory, first.Note));
        Assert.Null(first.TaxRate);
        // 2,200 at 10% gives tax floor(22000/110)=200.
        Assert.Equal((standard.Id, 2200m, 200m, "標準税率 10%", 10m),
            (history[1].BookEntryId, history[1].GrossAmount, history[1].TaxAmount, history[1].TaxCategory, history[1].TaxRate));
    }

    [Fact]
    public void PartialRecoveryLeavesTheRestPerRateAndFullRecoveryLeavesNothing()
    {
        SaveIncome(Sold, "決済不能", 550m, 530m);
        var badDebt = WriteOff(Candidates().Single(), WrittenOff, "");
        // Nothing has been recovered yet, so the total and each rate part equal the written-off
        // figures.
        Assert.Equal((1080m, 550m, 530m), LeftToRecover(badDebt.Id));

        // 220 at 10% and 80 at 8% give taxes floor(2200/110)=20 and floor(640/108)=5, leaving
        // excluded amounts 200 and 75.
        var partial = Recover(badDebt.Id, new DateTime(2025, 7, 15), 220m, 80m);

        var lines = DataService.LoadBadDebtRecoveryTaxDetails(partial.Id);
        Assert.Equal(2, lines.Count);
        Assert.Equal((1, 10m, 220m, 200m, 20m),
            (lines[0].LineNo, lines[0].TaxRate, lines[0].GrossAmount, lines[0].TaxExcludedAmount, lines[0].TaxAmount));
        Assert.Equal((2, 8m, 80m, 75m, 5m),
            (lines[1].LineNo, lines[1].TaxRate, lines[1].GrossAmount, lines[1].TaxExcludedAmount, lines[1].TaxAmount));
        // What is left is 1080−300=780 in total, 550−220=330 at 10% and 530−80=450 at 8%.
        Assert.Equal((780m, 330m, 450m), LeftToRecover(badDebt.Id));

        // Paying exactly the per-rate remainders brings every part to zero.
        Recover(badDebt.Id, new DateTime(2025, 8, 1), 330m, 450m);

        // Nothing left, so BadDebtRecoveryWindow no longer lists the debt.
        Assert.Equal((0m, 0m, 0m), LeftToRecover(badDebt.Id));
    }

    [Fact]
    public void RecoveryHistoryJoinsEachRecoveryToItsOwnBadDebt()
    {
        SaveIncome(Sold, "決済不能", 550m, 530m);
        var mixed = WriteOff(Candidates().Single(), WrittenOff, "");
        SaveIncome(Sold, "決済不能", 2200m);
        var standard = WriteOff(Candidates().Single(), new DateTime(2025, 5, 1), "");
        // 1,100 against the 2,200 standard debt is one line, with tax floor(11000/110)=100.
        Recover(standard.Id, new DateTime(2025, 8, 1), 1100m, note: "一部入金");
        // at8 defaults to 0 here, so the mixed recovery gets only its 10% line, while the header
        // still takes the debt's 混合税率 category.
        Recover(mixed.Id, new DateTime(2025, 7, 15), 550m);

        // BadDebtRecoveryHistoryWindow: each recovery with its bad debt, newest recovery first.
        var badDebts = DataService.LoadBadDebtRecords();
        // First throws if a recovery points at a bad debt that was not loaded. Rows are ordered by
        // recovery date, then by the debt's own date.
        var rows = DataService.LoadBadDebtRecoveryRecords()
            .Select(r => (Recovery: r, BadDebt: badDebts.First(x => x.Id == r.BadDebtRecordId)))
            .OrderByDescending(x => x.Recovery.RecoveryDate).ThenByDescending(x => x.BadDebt.BadDebtDate)
            .Select(x => (x.Recovery.RecoveryDate, x.Recovery.GrossAmount, x.Recovery.TaxCategory,
                x.Recovery.TaxExcludedAmount, x.Recovery.TaxAmount, x.BadDebt.BadDebtDate, x.BadDebt.GrossAmount,
                x.Recovery.Note))
            .ToList();

        // The August recovery comes first, and each row carries its own debt's date and gross, not
        // the other debt's.
        Assert.Equal(
            new[]
            {
                (new DateTime(2025, 8, 1), 1100m, "標準税率 10%", 1000m, 100m, new DateTime(2025, 5, 1), 2200m, "一部入金"),
                (new DateTime(2025, 7, 15), 550m, "混合税率", 500m, 50m, WrittenOff, 1080m, "")
            },
            rows);
    }

    [Fact]
    public void TaxLineSavesReplaceOnlyTheirOwnRecordsLinesNumberedFromOne()
    {
        // Bare records carrying only a date are enough to get ids for the detail saves.
        var a = new BadDebtRecord { BadDebtDate = WrittenOff };
        var b = new BadDebtRecord { BadDebtDate = WrittenOff };
        DataService.SaveBadDebtRecord(a);
        DataService.SaveBadDebtRecord(b);
        // The given LineNo values do not survive the save: lines come back numbered 1, 2, … in the
        // order passed.
        DataService.SaveBadDebtTaxDetails(a.Id, new() { new() { LineNo = 5, GrossAmount = 1m }, new() { LineNo = 7, GrossAmount = 2m } });
        DataService.SaveBadDebtTaxDetails(b.Id, new() { new() { GrossAmount = 3m } });
        // Resaving a's lines replaces both earlier lines with the single new one and leaves b's
        // line alone.
        DataService.SaveBadDebtTaxDetails(a.Id, new() { new() { LineNo = 9, GrossAmount = 4m } });

        Assert.Equal(new[] { (1, 4m) }, DataService.LoadBadDebtTaxDetails(a.Id).Select(x => (x.LineNo, x.GrossAmount)));
        Assert.Equal(new[] { 3m }, DataService.LoadBadDebtTaxDetails(b.Id).Select(x => x.GrossAmount));

        var r = new BadDebtRecoveryRecord { BadDebtRecordId = a.Id, RecoveryDate = WrittenOff };
        var s = new BadDebtRecoveryRecord { BadDebtRecordId = a.Id, RecoveryDate = WrittenOff };
        DataService.SaveBadDebtRecoveryRecord(r);
        DataService.SaveBadDebtRecoveryRecord(s);
        // Line numbers 3 and 0 come back as 1 and 2.
        DataService.SaveBadDebtRecoveryTaxDetails(r.Id, new() { new() { LineNo = 3, GrossAmount = 1m }, new() { GrossAmount = 2m } });
        DataService.SaveBadDebtRecoveryTaxDetails(s.Id, new() { new() { GrossAmount = 5m } });

        Assert.Equal(new[] { (1, 1m), (2, 2m) },
            DataService.LoadBadDebtRecoveryTaxDetails(r.Id).Select(x => (x.LineNo, x.GrossAmount)));
        // An empty list clears r's lines without touching s, which belongs to the same bad debt.
        DataService.SaveBadDebtRecoveryTaxDetails(r.Id, new());
        Assert.Empty(DataService.LoadBadDebtRecoveryTaxDetails(r.Id));
        Assert.Equal(new[] { 5m }, DataService.LoadBadDebtRecoveryTaxDetails(s.Id).Select(x => x.GrossAmount));
    }

    [Fact]
    public void WriteOffKeepsItsFiguresWhenTheEntryIsLaterEditedOrDeleted()
    {
        SaveIncome(Sold, "決済不能", 550m, 530m);
        var entry = Candidates().Single();
        var badDebt = WriteOff(entry, WrittenOff, "");

        // HistoryWindow edit (NewEntryWindow(entry) → UpdateEntry + SaveBookEntryTaxDetails), then delete.
        entry.Amount = 1100m;
        entry.TaxCategory = "標準税率 10%";
        DataService.UpdateEntry(entry);
        DataService.SaveBookEntryTaxDetails(entry.Id, new() { new() { TaxCategory = "標準税率 10%", TaxRate = 10m, GrossAmount = 1100m } });
        // After the entry is edited and deleted, the bad-debt header and lines still hold the
        // figures WriteOff assigned at write-off time.
        DataService.DeleteEntry(entry.Id);

        Assert.Equal(1080m, DataService.LoadBadDebtRecords().Single().GrossAmount);
        Assert.Equal(new[] { 550m, 530m }, DataService.LoadBadDebtTaxDetails(badDebt.Id).Select(x => x.GrossAmount));
    }

    /// <summary>
    /// Computes the tax inside a tax-inclusive gross as floor(gross×rate/(100+rate)). For example,
    /// 530 at 8% is floor(4240/108)=39, and a rate of 0 gives 0.
    /// </summary>
    private static decimal Tax(decimal gross, decimal rate) => Math.Floor(gross * rate / (100m + rate));

    // Saves an income entry as NewEntryWindow does: 混合税率 when both parts are given, else 標準税率 10%.
    private static BookEntry SaveIncome(DateTime date, string status, decimal at10, decimal at8 = 0m)
    {
        // Registers the income item so that LoadItems("収入")[0] below has an item to return.
        DataService.AddItem("収入", "売上");
        var lines = new List<BookEntryTaxDetail>();
        // The fixed order puts the 10% part before the 8% part. LineNo follows the count of lines
        // already added, so a zero part leaves no gap.
        foreach (var (category, rate, gross) in new[] { ("標準税率 10%", 10m, at10), ("軽減税率 8%", 8m, at8) })
        {
            if (gross > 0m)
            {
                lines.Add(new BookEntryTaxDetail
                {
                    LineNo = lines.Count + 1, TaxCategory = category, TaxRate = rate, GrossAmount = gross,
                    TaxExcludedAmount = gross - Tax(gross, rate), TaxAmount = Tax(gross, rate)
                });
            }
        }

        // The category depends only on whether an 8% part is given, and a mixed entry has no
        // single TaxRate.
        var mixed = at8 > 0m;
        // Header totals are the sums of the lines, and SettlementDate is set to the sale date only
        // for "決済済".
        var entry = new BookEntry
        {
            Date = date,
            Type = "収入",
            Item = DataService.LoadItems("収入")[0],
            Amount = at10 + at8,
            TaxExcludedAmount = lines.Sum(x => x.TaxExcludedAmount),
            TaxAmount = lines.Sum(x => x.TaxAmount),
            TaxCategory = mixed ? "混合税率" : "標準税率 10%",
            TaxRate = mixed ? null : 10m,
            PaymentMethod = DataService.LoadPaymentMethods()[0],
            SettlementDate = status == "決済済" ? date : null,
            SettlementStatus = status,
            Note = ""
        };
        // AddEntry assigns entry.Id, which the tax lines are then saved under, so these two calls
        // must stay in this order.
        DataService.AddEntry(entry);
        DataService.SaveBookEntryTaxDetails(entry.Id, lines);
        return entry;
    }

    // BadDebtWindow's candidate list.
    private static List<BookEntry> Candidates()
    {
        // Collects the ids of entries already written off; records saved without a BookEntryId are
        // skipped.
        var done = DataService.LoadBadDebtRecords().Where(x => x.BookEntryId.HasValue).Select(x => x.BookEntryId!.Value).ToHashSet();
        // A candidate is income with status "決済不能" that no bad-debt record refers to.
        return DataService.LoadEntries()
            .Where(x => x.Type == "収入" && x.SettlementStatus == "決済不能" && !done.Contains(x.Id))
            .ToList();
    }

    // BadDebtWindow 登録.
    private static BadDebtRecord WriteOff(BookEntry entry, DateTime date, string note)
    {
        // The entry's lines are read before the record is saved, and their order sets the new
        // LineNo values 1, 2, ….
        var taxDetails = DataService.LoadBookEntryTaxDetails(entry.Id);
        var record = new BadDebtRecord
        {
            BookEntryId = entry.Id,
            BadDebtDate = date,
            GrossAmount = entry.Amount,
            TaxExcludedAmount = entry.TaxExcludedAmount,
            TaxAmount = entry.TaxAmount,
            TaxCategory = entry.TaxCategory ?? "",
            TaxRate = entry.TaxRate,
            Note = note
        };
        // Saving assigns record.Id, which the copied lines need as their BadDebtRecordId.
        DataService.SaveBadDebtRecord(record);
        DataService.SaveBadDebtTaxDetails(record.Id, taxDetails.Select((d, i) => new BadDebtTaxDetail
        {
            BadDebtRecordId = record.Id, LineNo = i + 1, TaxCategory = d.TaxCategory ?? "", TaxRate = d.TaxRate,
            GrossAmount = d.GrossAmount, TaxExcludedAmount = d.TaxExcludedAmount, TaxAmount = d.TaxAmount
        }).ToList());
        return record;
    }

    // BadDebtRecoveryWindow 登録, for the debt picked from its grid; at8 is used for 混合税率 debts only.
    private static BadDebtRecoveryRecord Recover(long badDebtId, DateTime date, decimal at10, decimal at8 = 0m, string note = "")
    {
        var badDebt = DataService.LoadBadDebtRecords().Single(x => x.Id == badDebtId);
        // A mixed debt splits into a fixed 10% part and 8% part. Any other debt gets one part with
        // its own category and rate, taking at10 as the amount, so at8 is ignored.
        var parts = badDebt.TaxCategory == "混合税率"
            ? new[] { ("標準税率 10%", (decimal?)10m, at10), ("軽減税率 8%", 8m, at8) }
            : new[] { (badDebt.TaxCategory, badDebt.TaxRate, at10) };
        // Parts of zero or less are dropped before indexing, so LineNo runs 1, 2 without gaps. A
        // null rate taxes at 0.
        var lines = parts.Where(p => p.Item3 > 0m).Select((p, i) => new BadDebtRecoveryTaxDetail
        {
            LineNo = i + 1, TaxCategory = p.Item1, TaxRate = p.Item2, GrossAmount = p.Item3,
            TaxExcludedAmount = p.Item3 - Tax(p.Item3, p.Item2 ?? 0m), TaxAmount = Tax(p.Item3, p.Item2 ?? 0m)
        }).ToList();

        // Header amounts are the sums of the lines, while the category and rate come from the
        // debt.
        var record = new BadDebtRecoveryRecord
        {
            BadDebtRecordId = badDebt.Id,
            RecoveryDate = date,
            GrossAmount = lines.Sum(x => x.GrossAmount),
            TaxExcludedAmount = lines.Sum(x => x.TaxExcludedAmount),
            TaxAmount = lines.Sum(x => x.TaxAmount),
            TaxCategory = badDebt.TaxCategory ?? "",
            TaxRate = badDebt.TaxRate,
            Note = note
        };
        // The record is saved first so that its new Id can be written into each line before the
        // lines are saved.
        DataService.SaveBadDebtRecoveryRecord(record);
        lines.ForEach(x => x.BadDebtRecoveryRecordId = record.Id);
        DataService.SaveBadDebtRecoveryTaxDetails(record.Id, lines);
        return record;
    }

    // What BadDebtRecoveryWindow leaves to recover: in total, and for the 10% and 8% parts.
    private static (decimal Total, decimal At10, decimal At8) LeftToRecover(long badDebtId)
    {
        var badDebt = DataService.LoadBadDebtRecords().Single(x => x.Id == badDebtId);
        var recoveries = DataService.LoadBadDebtRecoveryRecords().Where(x => x.BadDebtRecordId == badDebtId).ToList();
        var original = DataService.LoadBadDebtTaxDetails(badDebtId);
        var recovered = recoveries.SelectMany(x => DataService.LoadBadDebtRecoveryTaxDetails(x.Id)).ToList();
        decimal Left(decimal rate) =>
            original.Where(x => x.TaxRate == rate).Sum(x => x.GrossAmount) -
            recovered.Where(x => x.TaxRate == rate).Sum(x => x.GrossAmount);
        // The total comes from the headers, and the per-rate figures come from lines matched by
        // TaxRate. For a standard debt the 8% figure stays 0.
        return (badDebt.GrossAmount - recoveries.Sum(x => x.GrossAmount), Left(10m), Left(8m));
    }
}
