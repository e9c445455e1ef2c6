/*
 * Runs the settings kept by DataService and LicenseService: company details, customers, products
 * and their tax rates, entry items, payment methods, a database backup copied back over the live
 * file, and the trial and license state. Helpers replay what windows do, namely seeding default
 * items, building the main heading, and writing the trial start file. Tests that rewrite the trial
 * file call LicenseService.Initialize so that the new start date is read. The item and method
 * tests show that names are kept per type, without duplicates, and in insertion order, and that
 * removing a name from these lists leaves stored entries unchanged.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Xunit;

namespace VelviVex.Tests;

public class SettingsTests : TestData
{
    /// <summary>
    /// Order matters: LoadItems results are compared element by element against these arrays.
    /// </summary>
    private static readonly string[] DefaultExpenseItems = { "食費", "交通費", "通信費", "水道光熱費", "消耗品", "雑費" };
    private static readonly string[] DefaultIncomeItems = { "売上", "給与", "雑収入", "返金" };

    // What ItemSettingsWindow does each time it opens, before it lists the items.
    private static void OpenItemSettings()
    {
        // Calling this on every open leaves one copy of each default, because adding a name
        // already present under the same type is ignored.
        foreach (string item in DefaultExpenseItems)
            DataService.AddItem("支出", item);
        foreach (string item in DefaultIncomeItems)
            DataService.AddItem("収入", item);
    }

    // MainWindow.LoadMainTitle's heading.
    private static string MainHeading()
    {
        // Null before any company save. A blank or whitespace-only name also gives the bare
        // product name, and otherwise the trimmed name is joined to it with a full-width space.
        CompanySettings? settings = DataService.LoadCompanySettings();
        return settings != null && !string.IsNullOrWhiteSpace(settings.CompanyName)
            ? settings.CompanyName.Trim() + "　お仕事管理くん"
            : "お仕事管理くん";
    }

    private string TrialFile => Path.Combine(Folder, "RalrofenBusinessLicense", "trial.dat");

    /// <summary>
    /// Written with the invariant culture in yyyy-MM-dd form, so the text does not depend on the
    /// machine's culture.
    /// </summary>
    private void WriteTrialStart(DateTime start) =>
        File.WriteAllText(TrialFile, start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    [Fact]
    public void StartShowsBareProductNameUntilCompanyIsSavedThenCompanyName()
    {
        // The trial file exists before the test has done anything, while company settings do not
        // yet exist.
        Assert.True(File.Exists(TrialFile));
        Assert.Null(DataService.LoadCompanySettings());
        Assert.Equal("お仕事管理くん", MainHeading());

        DataService.SaveCompanySettings(new CompanySettings { CompanyName = "株式会社ヴェルヴィ" });

        Assert.Equal("株式会社ヴェルヴィ　お仕事管理くん", MainHeading());
    }

    [Fact]
    public void CompanySettingsAreReadBackAndASecondSaveReplacesThem()
    {
        DataService.SaveCompanySettings(new CompanySettings
        {
            CompanyName = "株式会社ヴェルヴィ",
            PostalCode = "100-0001",
            Address = "東京都千代田区1-1",
            Address2 = "ヴェルヴィビル3階",
            Phone = "03-0000-0000",
            Fax = "03-0000-0001",
            Email = "info@example.jp",
            InvoiceRegistrationNumber = "T1234567890123",
            BankName = "みずほ銀行",
            BankBranchName = "本店",
            BankAccountType = "普通",
            BankAccountNumber = "1234567",
            BankAccountHolder = "カ）ヴェルヴィ"
        });

        CompanySettings first = DataService.LoadCompanySettings()!;
        Assert.Equal("株式会社ヴェルヴィ", first.CompanyName);
        Assert.Equal("100-0001", first.PostalCode);
        Assert.Equal("東京都千代田区1-1", first.Address);
        Assert.Equal("ヴェルヴィビル3階", first.Address2);
        Assert.Equal("03-0000-0000", first.Phone);
        Assert.Equal("03-0000-0001", first.Fax);
        Assert.Equal("info@example.jp", first.Email);
        Assert.Equal("T1234567890123", first.InvoiceRegistrationNumber);
        Assert.Equal("みずほ銀行", first.BankName);
        Assert.Equal("本店", first.BankBranchName);
        Assert.Equal("普通", first.BankAccountType);
        Assert.Equal("1234567", first.BankAccountNumber);
        Assert.Equal("カ）ヴェルヴィ", first.BankAccountHolder);

        // The window saves every box, so a cleared box clears the stored field.
        DataService.SaveCompanySettings(new CompanySettings { CompanyName = "ヴェックス合同会社", Phone = "06-1111-2222" });

        CompanySettings second = DataService.LoadCompanySettings()!;
        Assert.Equal("ヴェックス合同会社", second.CompanyName);
        Assert.Equal("06-1111-2222", second.Phone);
        Assert.Equal("", second.Address);
        Assert.Equal("", second.BankName);
    }

    [Fact]
    public void CustomersAreAddedListedByNameUpdatedAndDeleted()
    {
        Assert.Empty(DataService.LoadCustomers());

        long yamadaId = DataService.AddCustomer(new Customer
        {
            CompanyName = "山田商店",
            ContactName = "山田太郎",
            Honorific = "様",
            ClosingDay = "末日",
            Address = "大阪市北区1-2"
        });
        long abeId = DataService.AddCustomer(new Customer { CompanyName = "あべ工業", DepartmentName = "総務部", Honorific = "御中" });

        List<Customer> customers = DataService.LoadCustomers();
        // Listed by company name, so the hiragana name comes before the kanji one even though it
        // was added second.
        Assert.Equal(new[] { abeId, yamadaId }, customers.Select(c => c.Id));
        Customer yamada = customers[1];
        Assert.Equal("山田太郎", yamada.ContactName);
        Assert.Equal("様", yamada.Honorific);
        Assert.Equal("末日", yamada.ClosingDay);
        Assert.Equal("大阪市北区1-2", yamada.Address);
        // ToString joins the company and department names with a full-width space.
        Assert.Equal("あべ工業　総務部", customers[0].ToString());

        yamada.CompanyName = "山田商事";
        yamada.ClosingDay = "20日";
        DataService.UpdateCustomer(yamada);

        Customer updated = DataService.LoadCustomers().Single(c => c.Id == yamadaId);
        Assert.Equal("山田商事", updated.CompanyName);
        Assert.Equal("20日", updated.ClosingDay);
        // A field the update did not change keeps its stored value.
        Assert.Equal("山田太郎", updated.ContactName);

        DataService.DeleteCustomer(yamadaId);

        Assert.Equal(new[] { abeId }, DataService.LoadCustomers().Select(c => c.Id));
    }

    [Fact]
    public void ProductsOfferTodaysTaxRatesAndAreAddedUpdatedAndDeleted()
    {
        List<decimal> rates = DataService.LoadActiveProductTaxRates(DateTime.Today);
        // Today's rates come back as 10 then 8, so rates[1] is the 8% rate used for the product.
        Assert.Equal(new[] { 10m, 8m }, rates);

        long id = DataService.AddProduct(new Product
        {
            ProductCode = "A-001",
            ProductName = "弁当",
            Unit = "個",
            UnitPrice = 1200m,
            TaxRate = rates[1],
            Note = "持ち帰り"
        });

        Product product = Assert.Single(DataService.LoadProducts());
        Assert.Equal(id, product.Id);
        Assert.Equal("弁当", product.ProductName);
        Assert.Equal("個", product.Unit);
        Assert.Equal(1200m, product.UnitPrice);
        Assert.Equal(8m, product.TaxRate);

        product.UnitPrice = 1350m;
        product.TaxRate = 10m;
        DataService.UpdateProduct(product);

        product = Assert.Single(DataService.LoadProducts());
        Assert.Equal(1350m, product.UnitPrice);
        Assert.Equal(10m, product.TaxRate);
        // The note survives the update even though only the price and rate were changed.
        Assert.Equal("持ち帰り", product.Note);

        DataService.DeleteProduct(id);

        Assert.Empty(DataService.LoadProducts());
    }

    [Fact]
    public void ItemsWindowCreatesDefaultItemsAndItemsAreAddedAndDeleted()
    {
        OpenItemSettings();

        Assert.Equal(DefaultExpenseItems, DataService.LoadItems("支出"));
        Assert.Equal(DefaultIncomeItems, DataService.LoadItems("収入"));

        DataService.AddItem("支出", "接待交際費");
        Assert.Equal("接待交際費", DataService.LoadItems("支出").Last());

        DataService.DeleteItem("支出", "交通費");
        Assert.DoesNotContain("交通費", DataService.LoadItems("支出"));
        // 6 defaults, plus 1 added, minus 1 deleted.
        Assert.Equal(6, DataService.LoadItems("支出").Count);
    }

    [Fact]
    public void PaymentMethodsStartWithDefaultsAndAreAddedAndDeleted()
    {
        // These three methods exist before any method has been added.
        Assert.Equal(new[] { "現金", "銀行振込", "手形" }, DataService.LoadPaymentMethods());

        DataService.AddPaymentMethod("クレジットカード");
        Assert.Equal(new[] { "現金", "銀行振込", "手形", "クレジットカード" }, DataService.LoadPaymentMethods());

        DataService.DeletePaymentMethod("手形");
        Assert.Equal(new[] { "現金", "銀行振込", "クレジットカード" }, DataService.LoadPaymentMethods());

        // A deleted method added again comes back in its old place.
        DataService.AddPaymentMethod("手形");
        // The method returns after 銀行振込, ahead of the later-added クレジットカード.
        Assert.Equal(new[] { "現金", "銀行振込", "手形", "クレジットカード" }, DataService.LoadPaymentMethods());
    }

    [Fact]
    public void BackupCopiedBackRestoresTheSavedData()
    {
        DataService.SaveCompanySettings(new CompanySettings { CompanyName = "旧会社" });
        DataService.AddCustomer(new Customer { CompanyName = "山田商店" });

        string database = Path.Combine(Folder, "RalrofenBusiness", "RalrofenBusiness.db");
        string backup = Path.Combine(Folder, "backup.db");
        // Clearing the pools closes idle pooled connections so the database file can be copied,
        // and later overwritten, with no connection still open on it.
        SqliteConnection.ClearAllPools();
        File.Copy(database, backup, true);

        DataService.SaveCompanySettings(new CompanySettings { CompanyName = "新会社" });
        DataService.DeleteCustomer(DataService.LoadCustomers().Single().Id);

        SqliteConnection.ClearAllPools();
        // The next DataService call opens a new connection and so reads the restored file.
        File.Copy(backup, database, true);

        Assert.Equal("旧会社", DataService.LoadCompanySettings()!.CompanyName);
        Assert.Equal("山田商店", Assert.Single(DataService.LoadCustomers()).CompanyName);
    }

    [Fact]
    public void LicenseWindowShowsAThirtyDayTrialFromFirstStart()
    {
        // The trial starts today and ends 29 days later. The start day counts, so 30 days remain.
        Assert.Equal(DateTime.Today, LicenseService.GetTrialStartDate());
        Assert.Equal(DateTime.Today.AddDays(29), LicenseService.GetTrialEndDate());
        Assert.Equal(30, LicenseService.GetRemainingTrialDays());
        Assert.False(LicenseService.IsLicensed());
        Assert.True(LicenseService.IsTrialActive());
        Assert.True(LicenseService.CanUseFullFeatures());
    }

    [Fact]
    public void RegisterLicenseRefusesKeysThatDoNotValidate()
    {
        string[] invalidKeys =
        {
            "",
            "OTHERKEY-ABCD2345-6F2A91C0",   // wrong prefix
            "RALROFEN-ABCD2345-00000000",   // wrong sign
            "RALROFEN-ABCD2345",            // missing part
            "RALROFEN-ABC2345-6F2A91C0",    // number too short
            "RALROFEN-ABCD2345-6F2A91CZ",   // sign not hex
            "RALROFEN-ABCD2345-6F2A91C0-00" // extra part
        };

        // The key is passed as the assertion message so that a failure names the case.
        foreach (string key in invalidKeys)
            Assert.False(LicenseService.RegisterLicense(key), key);

        Assert.False(LicenseService.IsLicensed());
        // No license file is written when every key is refused.
        Assert.False(File.Exists(Path.Combine(Folder, "RalrofenBusinessLicense", "license.dat")));
    }

    [Fact]
    public void TrialEndsAfterThirtyDaysAndInitializeKeepsTheFirstStartDate()
    {
        // The 30th day, counting the start day, is the last day of the trial.
        WriteTrialStart(DateTime.Today.AddDays(-29));
        // Re-reads the start date from the file rather than replacing it with today.
        LicenseService.Initialize();
        Assert.Equal(DateTime.Today.AddDays(-29), LicenseService.GetTrialStartDate());
        // Starting 29 days ago, the trial ends today, so 1 day remains.
        Assert.Equal(1, LicenseService.GetRemainingTrialDays());
        Assert.True(LicenseService.CanUseFullFeatures());

        // The 31st day is past it.
        WriteTrialStart(DateTime.Today.AddDays(-30));
        LicenseService.Initialize();
        Assert.Equal(DateTime.Today.AddDays(-30), LicenseService.GetTrialStartDate());
        // Past the end, the count stops at 0 instead of going negative.
        Assert.Equal(0, LicenseService.GetRemainingTrialDays());
        Assert.False(LicenseService.IsTrialActive());
        Assert.False(LicenseService.CanUseFullFeatures());

        // A start date in the future or an unreadable file gives no trial either.
        WriteTrialStart(DateTime.Today.AddDays(1));
        // A start date in the future gives no full features.
        Assert.False(LicenseService.CanUseFullFeatures());
        File.WriteAllText(TrialFile, "not a date");
        LicenseService.Initialize();
        // Text that does not parse as a date gives no start date and no trial.
        Assert.Null(LicenseService.GetTrialStartDate());
        Assert.False(LicenseService.CanUseFullFeatures());
    }

    [Fact]
    public void DuplicateItemAndPaymentMethodNamesAreNotAddedTwice()
    {
        OpenItemSettings();
        OpenItemSettings();
        // A name already present under the type is not added again.
        DataService.AddItem("支出", "雑費");

        Assert.Equal(DefaultExpenseItems, DataService.LoadItems("支出"));
        Assert.Equal(DefaultIncomeItems, DataService.LoadItems("収入"));

        // The same name under the other type is a different item.
        DataService.AddItem("収入", "雑費");
        // The same name under 収入 is a separate item, added at the end of that list.
        Assert.Equal("雑費", DataService.LoadItems("収入").Last());
        Assert.Equal(DefaultExpenseItems, DataService.LoadItems("支出"));

        DataService.AddPaymentMethod("現金");
        // Adding a method that already exists changes nothing.
        Assert.Equal(new[] { "現金", "銀行振込", "手形" }, DataService.LoadPaymentMethods());
    }

    [Fact]
    public void DeletingAnItemOrPaymentMethodInUseLeavesTheEntriesAsTheyAre()
    {
        DataService.AddItem("支出", "交通費");
        // The entry stores its item and payment method as text values of its own.
        DataService.AddEntry(new BookEntry
        {
            Date = new DateTime(2025, 4, 1),
            Type = "支出",
            Item = "交通費",
            Amount = 1100m,
            TaxExcludedAmount = 1000m,
            TaxAmount = 100m,
            TaxCategory = "標準税率 10%",
            TaxRate = 10m,
            PaymentMethod = "手形",
            SettlementStatus = "決済済",
            SettlementDate = new DateTime(2025, 4, 1)
        });

        // Removing the names from the settings lists leaves the stored entry's item, method and
        // amount as they were.
        DataService.DeleteItem("支出", "交通費");
        DataService.DeletePaymentMethod("手形");

        BookEntry entry = Assert.Single(DataService.LoadEntries());
        Assert.Equal("交通費", entry.Item);
        Assert.Equal("手形", entry.PaymentMethod);
        Assert.Equal(1100m, entry.Amount);
    }
}
