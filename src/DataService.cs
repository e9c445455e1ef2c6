/*
 * Keeps the application's data in one SQLite file and reads and writes bad-debt records along with
 * their per-tax-category detail rows. Every public method first calls InitializeDatabase. It
 * creates any missing tables, brings older files up to the current columns, and seeds default tax
 * rates and payment methods, and each statement is written so that a rerun on an existing file
 * adds nothing twice. Each method then opens its own short-lived connection from ConnectionString
 * and disposes it before returning. A bad-debt record must be saved first to get its Id, and that
 * Id is the key under which SaveBadDebtTaxDetails replaces its detail lines and
 * LoadBadDebtTaxDetails reads them back.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using System.IO;

namespace VelviVex;

public static partial class DataService
{
    /// <summary>
    /// The ledger lives under the user's local application data folder; BackupWindow copies this
    /// same file, and the document windows read CompanyLogo beside it.
    /// </summary>
    private static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalrofenBusiness");

    /// <summary>
    /// Resolved on every access from DataFolder, so the path follows the current user's local
    /// application data folder rather than being cached.
    /// </summary>
    private static string DatabaseFile => Path.Combine(DataFolder, "RalrofenBusiness.db");

    /// <summary>
    /// Only the file path is given, so the provider's default open mode applies, which creates the
    /// database file on first open if it does not exist yet.
    /// </summary>
    private static string ConnectionString => $"Data Source={DatabaseFile}";

    /// <summary>
    /// Runs before every read and write in this class, so each statement here must be harmless to
    /// repeat: tables use CREATE TABLE IF NOT EXISTS and seed rows are guarded against duplicates.
    /// All of it runs on one connection and one reused command, whose CommandText is swapped before
    /// each ExecuteNonQuery.
    /// </summary>
    private static void InitializeDatabase()
    {
        // SQLite can create a missing database file but not a missing folder, so the folder has to
        // exist before the connection opens; CreateDirectory does nothing when it is already
        // there.
        Directory.CreateDirectory(DataFolder);

        // This connection is used only for schema setup and is disposed when the method returns;
        // the callers open their own connection afterwards.
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // 台帳ヘッダ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS BookEntries
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Date TEXT NOT NULL,
                    Type TEXT NOT NULL,
                    Item TEXT NOT NULL,
                    Amount REAL NOT NULL,
                    TaxExcludedAmount REAL NOT NULL DEFAULT 0,
                    TaxAmount REAL NOT NULL DEFAULT 0,
                    TaxCategory TEXT,
                    TaxRate REAL,
                    PaymentMethod TEXT,
                    SettlementDueDate TEXT,
                    SettlementDate TEXT,
                    SettlementStatus TEXT,
                    Note TEXT
                );
            ";
        // On a brand-new file this creates the table with every column, and the EnsureColumnExists
        // calls that follow find nothing to add.
        command.ExecuteNonQuery();

        // 既存DBに古い列構成が残っている可能性があるので、不足列だけ追加しておく。
        EnsureColumnExists(connection, "BookEntries", "TaxExcludedAmount", "REAL NOT NULL DEFAULT 0");
        // CREATE TABLE IF NOT EXISTS never alters a table that already exists. A file made with
        // fewer columns keeps its old shape after the statement above, so each column added to
        // BookEntries later must also be listed here with the same type and constraint text as in
        // the CREATE statement.
        EnsureColumnExists(connection, "BookEntries", "TaxAmount", "REAL NOT NULL DEFAULT 0");
        EnsureColumnExists(connection, "BookEntries", "TaxCategory", "TEXT");
        EnsureColumnExists(connection, "BookEntries", "TaxRate", "REAL");
        EnsureColumnExists(connection, "BookEntries", "PaymentMethod", "TEXT");
        EnsureColumnExists(connection, "BookEntries", "SettlementDueDate", "TEXT");
        EnsureColumnExists(connection, "BookEntries", "SettlementDate", "TEXT");
        EnsureColumnExists(connection, "BookEntries", "SettlementStatus", "TEXT");

        // 台帳明細（台帳1件に対して税区分別行を複数持てるようにする）
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS BookEntryTaxDetails
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BookEntryId INTEGER NOT NULL,
                    LineNo INTEGER NOT NULL DEFAULT 1,
                    TaxCategory TEXT NOT NULL,
                    TaxRate REAL,
                    GrossAmount REAL NOT NULL DEFAULT 0,
                    TaxExcludedAmount REAL NOT NULL DEFAULT 0,
                    TaxAmount REAL NOT NULL DEFAULT 0
                );
            ";
        // One BookEntries row may own several of these rows, one per tax category. BookEntryId is
        // a plain integer with no declared foreign key, so the database itself does not check that
        // it points at an existing ledger row. LineNo defaults to 1 when an insert leaves it out.
        command.ExecuteNonQuery();

        // 税率マスタ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS TaxRates
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    Rate REAL,
                    IsReducedRate INTEGER NOT NULL DEFAULT 0,
                    EffectiveFrom TEXT,
                    EffectiveTo TEXT,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    DisplayOrder INTEGER NOT NULL DEFAULT 0
                );
            ";
        // Rate is nullable so that categories without a percentage can sit in the same table as
        // the numbered rates. EffectiveFrom and EffectiveTo are stored as text dates.
        command.ExecuteNonQuery();

        // TaxRates has no unique constraint, so each seed insert carries its own NOT EXISTS guard.
        // The two numbered rates (10 with IsReducedRate 0, and 8 with IsReducedRate 1) are matched
        // on name, rate and start date. The two rows with a NULL rate are matched on name alone,
        // so any existing row with that name blocks the insert whatever its other fields hold. All
        // four statements share one command text and run in order within the single
        // ExecuteNonQuery below.
        command.CommandText =
        @"
                INSERT INTO TaxRates
                    (Name, Rate, IsReducedRate, EffectiveFrom, EffectiveTo, IsActive, DisplayOrder)
                SELECT '標準税率', 10, 0, '2019-10-01', NULL, 1, 1
                WHERE NOT EXISTS
                (
                    SELECT 1 FROM TaxRates
                    WHERE Name = '標準税率'
                      AND Rate = 10
                      AND EffectiveFrom = '2019-10-01'
                );

                INSERT INTO TaxRates
                    (Name, Rate, IsReducedRate, EffectiveFrom, EffectiveTo, IsActive, DisplayOrder)
                SELECT '軽減税率', 8, 1, '2019-10-01', NULL, 1, 2
                WHERE NOT EXISTS
                (
                    SELECT 1 FROM TaxRates
                    WHERE Name = '軽減税率'
                      AND Rate = 8
                      AND EffectiveFrom = '2019-10-01'
                );

                INSERT INTO TaxRates
                    (Name, Rate, IsReducedRate, EffectiveFrom, EffectiveTo, IsActive, DisplayOrder)
                SELECT '非課税', NULL, 0, NULL, NULL, 1, 3
                WHERE NOT EXISTS
                (
                    SELECT 1 FROM TaxRates
                    WHERE Name = '非課税'
                );

                INSERT INTO TaxRates
                    (Name, Rate, IsReducedRate, EffectiveFrom, EffectiveTo, IsActive, DisplayOrder)
                SELECT '対象外', NULL, 0, NULL, NULL, 1, 4
                WHERE NOT EXISTS
                (
                    SELECT 1 FROM TaxRates
                    WHERE Name = '対象外'
                );
            ";

        command.ExecuteNonQuery();

        // 項目マスタ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS Items
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Type TEXT NOT NULL,
                    Name TEXT NOT NULL,
                    UNIQUE(Type, Name)
                );
            ";
        // UNIQUE(Type, Name) allows the same name under different types but rejects a second
        // identical pair, so an insert that repeats a pair fails unless it uses a conflict clause.
        command.ExecuteNonQuery();

        // 会社設定
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS CompanySettings
                (
                    Id INTEGER PRIMARY KEY,
                    CompanyName TEXT,
                    PostalCode TEXT,
                    Address TEXT,
                    Address2 TEXT,
                    Phone TEXT,
                    Fax TEXT,
                    Email TEXT,
                    InvoiceRegistrationNumber TEXT,
                    BankName TEXT,
                    BankBranchName TEXT,
                    BankAccountType TEXT,
                    BankAccountNumber TEXT,
                    BankAccountHolder TEXT
                );
            ";
        // Id is INTEGER PRIMARY KEY without AUTOINCREMENT, so it is the rowid and a caller may
        // supply its own value instead of receiving a generated one.
        command.ExecuteNonQuery();
        // Address2 sits in the CREATE statement above too, so this call matters only for a
        // CompanySettings table made before that column was added.
        EnsureColumnExists(connection, "CompanySettings", "Address2", "TEXT");

        // 取引先マスタ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS Customers
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyName TEXT NOT NULL,
                    DepartmentName TEXT,
                    ContactName TEXT,
                    Honorific TEXT,
                    PostalCode TEXT,
                    Address TEXT,
                    Phone TEXT,
                    Fax TEXT,
                    Email TEXT,
                    ClosingDay TEXT,
                    PaymentTerms TEXT,
                    Note TEXT
                );
            ";
        command.ExecuteNonQuery();

        // 商品マスタ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS Products
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ProductCode TEXT,
                    ProductName TEXT NOT NULL,
                    Unit TEXT,
                    UnitPrice REAL NOT NULL DEFAULT 0,
                    TaxRate REAL NOT NULL DEFAULT 10,
                    Note TEXT
                );
            ";
        // TaxRate holds a plain percentage number with a default of 10, not a reference to a
        // TaxRates row.
        command.ExecuteNonQuery();

        // 決済方法マスタ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS PaymentMethods
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL UNIQUE,
                    DisplayOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1
                );
            ";
        command.ExecuteNonQuery();

        // These rely on the UNIQUE constraint on Name. INSERT OR IGNORE skips a name that already
        // exists, so reruns add nothing and the DisplayOrder and IsActive of an existing row stay
        // as they are.
        command.CommandText =
        @"
                INSERT OR IGNORE INTO PaymentMethods
                    (Name, DisplayOrder, IsActive)
                VALUES ('現金', 1, 1);

                INSERT OR IGNORE INTO PaymentMethods
                    (Name, DisplayOrder, IsActive)
                VALUES ('銀行振込', 2, 1);

                INSERT OR IGNORE INTO PaymentMethods
                    (Name, DisplayOrder, IsActive)
                VALUES ('手形', 3, 1);
            ";
        command.ExecuteNonQuery();

        // 入金ヘッダ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS Payments
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    PaymentNumber TEXT NOT NULL,
                    InvoiceDocumentId INTEGER,
                    CustomerId INTEGER,
                    PaymentDate TEXT NOT NULL,
                    Amount REAL NOT NULL DEFAULT 0,
                    PaymentMethod TEXT,
                    SettlementDueDate TEXT,
                    SettlementDate TEXT,
                    SettlementStatus TEXT,
                    Note TEXT,
                    CustomerCompanyName TEXT,
                    BookEntryId INTEGER,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL
                );
            ";
        // PaymentNumber, PaymentDate, CreatedAt and UpdatedAt are NOT NULL with no default, so
        // every insert must supply them. InvoiceDocumentId, CustomerId and BookEntryId are
        // nullable links with no declared foreign key.
        command.ExecuteNonQuery();

        // 既存DBの Payments テーブルに新しい列を追加する（無い場合のみ）
        EnsureColumnExists(connection, "Payments", "BookEntryId", "INTEGER");
        // Like BookEntryId just above, these settlement columns also appear in the CREATE
        // statement, so they are added here only to Payments tables that predate them.
        EnsureColumnExists(connection, "Payments", "SettlementDueDate", "TEXT");
        EnsureColumnExists(connection, "Payments", "SettlementDate", "TEXT");
        EnsureColumnExists(connection, "Payments", "SettlementStatus", "TEXT");

        // 領収書ヘッダ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS Receipts
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ReceiptNumber TEXT NOT NULL,
                    PaymentId INTEGER,
                    InvoiceDocumentId INTEGER,
                    CustomerId INTEGER,
                    ReceiptDate TEXT NOT NULL,
                    Amount REAL NOT NULL DEFAULT 0,
                    PaymentMethod TEXT,
                    Description TEXT,
                    Note TEXT,
                    CustomerCompanyName TEXT,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL
                );
            ";
        // A receipt can point at a payment, an invoice document and a customer, and every one of
        // these links may be NULL. CustomerCompanyName is stored as text on the row itself, apart
        // from CustomerId.
        command.ExecuteNonQuery();

        // 貸倒記録ヘッダ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS BadDebtRecords
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BookEntryId INTEGER,
                    InvoiceDocumentId INTEGER,
                    PaymentId INTEGER,
                    BadDebtDate TEXT NOT NULL,
                    GrossAmount REAL NOT NULL DEFAULT 0,
                    TaxExcludedAmount REAL NOT NULL DEFAULT 0,
                    TaxAmount REAL NOT NULL DEFAULT 0,
                    TaxCategory TEXT,
                    TaxRate REAL,
                    Note TEXT,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL
                );
            ";
        // The header carries a single TaxCategory and TaxRate together with the totals. A
        // breakdown by category goes into BadDebtTaxDetails, keyed by this table's Id.
        command.ExecuteNonQuery();

        // 貸倒記録明細
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS BadDebtTaxDetails
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BadDebtRecordId INTEGER NOT NULL,
                    LineNo INTEGER NOT NULL DEFAULT 1,
                    TaxCategory TEXT NOT NULL,
                    TaxRate REAL,
                    GrossAmount REAL NOT NULL DEFAULT 0,
                    TaxExcludedAmount REAL NOT NULL DEFAULT 0,
                    TaxAmount REAL NOT NULL DEFAULT 0
                );
            ";
        // Rows here are rewritten as a whole set per BadDebtRecordId by SaveBadDebtTaxDetails,
        // which renumbers LineNo from 1 on each save.
        command.ExecuteNonQuery();

        // 貸倒回収記録ヘッダ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS BadDebtRecoveryRecords
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BadDebtRecordId INTEGER NOT NULL,
                    RecoveryDate TEXT NOT NULL,
                    GrossAmount REAL NOT NULL DEFAULT 0,
                    TaxExcludedAmount REAL NOT NULL DEFAULT 0,
                    TaxAmount REAL NOT NULL DEFAULT 0,
                    TaxCategory TEXT,
                    TaxRate REAL,
                    Note TEXT,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL
                );
            ";
        // BadDebtRecordId is NOT NULL, so every recovery must name the bad-debt record it belongs
        // to. A record may have any number of recovery rows.
        command.ExecuteNonQuery();

        // 貸倒回収記録明細
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS BadDebtRecoveryTaxDetails
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BadDebtRecoveryRecordId INTEGER NOT NULL,
                    LineNo INTEGER NOT NULL DEFAULT 1,
                    TaxCategory TEXT NOT NULL,
                    TaxRate REAL,
                    GrossAmount REAL NOT NULL DEFAULT 0,
                    TaxExcludedAmount REAL NOT NULL DEFAULT 0,
                    TaxAmount REAL NOT NULL DEFAULT 0
                );
            ";
        command.ExecuteNonQuery();

        // 帳票（見積書／請求書）ヘッダ
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS Documents
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DocumentType TEXT NOT NULL,
                    DocumentNumber TEXT NOT NULL,
                    SourceDocumentId INTEGER,
                    CustomerId INTEGER,
                    IssueDate TEXT NOT NULL,
                    DueDate TEXT,
                    Subject TEXT,
                    PersonInCharge TEXT,
                    Notes TEXT,
                    PaymentTerms TEXT,
                    Subtotal REAL NOT NULL DEFAULT 0,
                    TaxAmount REAL NOT NULL DEFAULT 0,
                    TotalAmount REAL NOT NULL DEFAULT 0,
                    Status TEXT,
                    BookEntryId INTEGER,

                    CustomerCompanyName TEXT,
                    CustomerDepartmentName TEXT,
                    CustomerContactName TEXT,
                    CustomerHonorific TEXT,
                    CustomerPostalCode TEXT,
                    CustomerAddress TEXT,
                    CustomerPhone TEXT,
                    CustomerFax TEXT,
                    CustomerEmail TEXT,

                    IssuerCompanyName TEXT,
                    IssuerPostalCode TEXT,
                    IssuerAddress TEXT,
                    IssuerPhone TEXT,
                    IssuerFax TEXT,
                    IssuerEmail TEXT,
                    IssuerInvoiceRegistrationNumber TEXT,
                    IssuerBankName TEXT,
                    IssuerBankBranchName TEXT,
                    IssuerBankAccountType TEXT,
                    IssuerBankAccountNumber TEXT,
                    IssuerBankAccountHolder TEXT,

                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL
                );
            ";
        // Besides CustomerId, each document row has its own Customer* and Issuer* text columns, so
        // those values are read from the document row itself rather than joined from Customers or
        // CompanySettings. SourceDocumentId is a nullable self-reference to another Documents row.
        command.ExecuteNonQuery();

        // 既存DBに台帳リンク列を追加
        EnsureColumnExists(connection, "Documents", "BookEntryId", "INTEGER");

        // 帳票明細
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS DocumentDetails
                (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DocumentId INTEGER NOT NULL,
                    LineNo INTEGER NOT NULL,
                    ProductId INTEGER,
                    Description TEXT NOT NULL,
                    Quantity REAL NOT NULL DEFAULT 0,
                    Unit TEXT,
                    UnitPrice REAL NOT NULL DEFAULT 0,
                    TaxRate REAL NOT NULL DEFAULT 10,
                    Amount REAL NOT NULL DEFAULT 0,
                    Note TEXT
                );
            ";
        // Lines belong to a Documents row through DocumentId, and LineNo has no default here, so
        // inserts must supply it. TaxRate defaults to 10 in the same way as Products.
        command.ExecuteNonQuery();

        // 年度ごとの期首残高
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS YearOpeningBalances
                (
                    Year INTEGER PRIMARY KEY,
                    OpeningBalance REAL NOT NULL DEFAULT 0,
                    UpdatedAt TEXT NOT NULL
                );
            ";
        // Year is the primary key, so each year holds exactly one opening balance, and writing a
        // year that already exists conflicts with the existing row.
        command.ExecuteNonQuery();

        // 予算
        command.CommandText =
        @"
                CREATE TABLE IF NOT EXISTS Budgets
                (
                    Year INTEGER NOT NULL,
                    Type TEXT NOT NULL,
                    Item TEXT NOT NULL,
                    Month INTEGER NOT NULL,
                    Amount REAL NOT NULL DEFAULT 0,
                    UpdatedAt TEXT NOT NULL,
                    PRIMARY KEY (Year, Type, Item, Month)
                );
            ";
        // The composite key allows one amount per year, type, item and month. For example, year
        // 2024, one type and item, month 3 can have only one row, and a second row for that
        // combination is a key conflict.
        command.ExecuteNonQuery();
    }
    
    #region  貸倒記録保存・取得

    /// <summary>
    /// Inserts a new header row and writes the generated Id and timestamps back into the record
    /// that was passed in. It always inserts, never updates, so calling it twice with the same
    /// object creates two rows. Callers need the Id set here before they can save tax details for
    /// this record.
    /// </summary>
    public static void SaveBadDebtRecord(BadDebtRecord record)
    {
        // Runs the full schema check on its own connection before this method opens a second one.
        InitializeDatabase();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // Truncated to whole seconds, and the same string is used for both timestamps, so
        // CreatedAt and UpdatedAt of a new row are equal.
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // The INSERT returns no rows, so the trailing SELECT provides the command's result.
        // last_insert_rowid() is per connection, which is why it must run on this same connection
        // straight after the insert.
        command.CommandText =
        @"
                INSERT INTO BadDebtRecords
                (
                    BookEntryId,
                    InvoiceDocumentId,
                    PaymentId,
                    BadDebtDate,
                    GrossAmount,
                    TaxExcludedAmount,
                    TaxAmount,
                    TaxCategory,
                    TaxRate,
                    Note,
                    CreatedAt,
                    UpdatedAt
                )
                VALUES
                (
                    $bookEntryId,
                    $invoiceDocumentId,
                    $paymentId,
                    $badDebtDate,
                    $grossAmount,
                    $taxExcludedAmount,
                    $taxAmount,
                    $taxCategory,
                    $taxRate,
                    $note,
                    $createdAt,
                    $updatedAt
                );

                SELECT last_insert_rowid();
            ";

        // Nullable links are stored as SQL NULL when they have no value, so an absent link reads
        // back as null in LoadBadDebtRecords.
        command.Parameters.AddWithValue(
            "$bookEntryId",
            record.BookEntryId.HasValue ? record.BookEntryId.Value : DBNull.Value);

        command.Parameters.AddWithValue(
            "$invoiceDocumentId",
            record.InvoiceDocumentId.HasValue ? record.InvoiceDocumentId.Value : DBNull.Value);

        command.Parameters.AddWithValue(
            "$paymentId",
            record.PaymentId.HasValue ? record.PaymentId.Value : DBNull.Value);

        // Only the date part is kept as yyyy-MM-dd text, so any time of day on BadDebtDate is
        // dropped. This fixed-width format also lets ORDER BY BadDebtDate sort the text in date
        // order.
        command.Parameters.AddWithValue(
            "$badDebtDate",
            record.BadDebtDate.ToString("yyyy-MM-dd"));

        command.Parameters.AddWithValue("$grossAmount", record.GrossAmount);
        command.Parameters.AddWithValue("$taxExcludedAmount", record.TaxExcludedAmount);
        command.Parameters.AddWithValue("$taxAmount", record.TaxAmount);
        // A null TaxCategory or Note is stored as an empty string, not NULL. A missing TaxRate, by
        // contrast, is stored as NULL.
        command.Parameters.AddWithValue("$taxCategory", record.TaxCategory ?? "");
        command.Parameters.AddWithValue("$taxRate", record.TaxRate.HasValue ? record.TaxRate.Value : DBNull.Value);
        command.Parameters.AddWithValue("$note", record.Note ?? "");
        command.Parameters.AddWithValue("$createdAt", now);
        command.Parameters.AddWithValue("$updatedAt", now);

        // ExecuteScalar returns the first column of the first row, which here is the new rowid
        // from the SELECT. Convert.ToInt64 turns that boxed integer into the record's long Id.
        object? result = command.ExecuteScalar();
        record.Id = Convert.ToInt64(result);
        // The timestamps are parsed back from the string that was stored, so the in-memory record
        // holds the same second-precision values as the database row.
        record.CreatedAt = DateTime.Parse(now);
        record.UpdatedAt = DateTime.Parse(now);
    }

    /// <summary>
    /// Returns every bad-debt record with no filter, sorted by date and, within one date, by Id,
    /// which for these AUTOINCREMENT rows is insertion order. An empty table gives an empty list,
    /// not null.
    /// </summary>
    public static List<BadDebtRecord> LoadBadDebtRecords()
    {
        InitializeDatabase();

        var list = new List<BadDebtRecord>();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText =
        @"
                SELECT
                    Id,
                    BookEntryId,
                    InvoiceDocumentId,
                    PaymentId,
                    BadDebtDate,
                    GrossAmount,
                    TaxExcludedAmount,
                    TaxAmount,
                    TaxCategory,
                    TaxRate,
                    Note,
                    CreatedAt,
                    UpdatedAt
                FROM BadDebtRecords
                ORDER BY BadDebtDate, Id;
            ";

        // The reader is disposed before the connection because using declarations release in
        // reverse order of declaration.
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Column indexes follow the SELECT list order, so adding or reordering a selected
            // column means shifting every index below it. Amounts stored as REAL are read through
            // GetDecimal, and the text date columns go through DateTime.Parse, which throws if a
            // stored value cannot be parsed.
            list.Add(new BadDebtRecord
            {
                Id = reader.GetInt64(0),
                BookEntryId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
                InvoiceDocumentId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                PaymentId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                BadDebtDate = DateTime.Parse(reader.GetString(4)),
                GrossAmount = reader.GetDecimal(5),
                TaxExcludedAmount = reader.GetDecimal(6),
                TaxAmount = reader.GetDecimal(7),
                TaxCategory = GetString(reader, 8),
                TaxRate = reader.IsDBNull(9) ? null : reader.GetDecimal(9),
                Note = GetString(reader, 10),
                CreatedAt = DateTime.Parse(reader.GetString(11)),
                UpdatedAt = DateTime.Parse(reader.GetString(12))
            });
        }

        // Nothing here loads tax details; those come separately from LoadBadDebtTaxDetails by
        // record Id.
        return list;
    }

    /// <summary>
    /// Replaces the full set of detail lines for one bad-debt record: old lines are deleted, then
    /// the given list is inserted in order. An empty list leaves the record with no lines. The
    /// record Id is not checked against BadDebtRecords.
    /// </summary>
    public static void SaveBadDebtTaxDetails(long badDebtRecordId, List<BadDebtTaxDetail> details)
    {
        InitializeDatabase();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        // The delete and every insert share one transaction, so readers never see a half-replaced
        // set and a failure leaves the previous lines in place.
        using var transaction = connection.BeginTransaction();

        try
        {
            // Microsoft.Data.Sqlite rejects a command run on a connection with a pending
            // transaction unless the command's Transaction is set, so every command in this method
            // is assigned to the transaction.
            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText =
                    "DELETE FROM BadDebtTaxDetails WHERE BadDebtRecordId = $badDebtRecordId;";

                deleteCommand.Parameters.AddWithValue("$badDebtRecordId", badDebtRecordId);
                deleteCommand.ExecuteNonQuery();
            }

            // Line numbers come from list position, not from the LineNo values on the incoming
            // objects. For example, a list of three details is stored with LineNo 1, 2 and 3
            // whatever those objects held.
            int lineNo = 1;

            // A null list throws here, after the delete has run. The catch then rolls back, so the
            // old lines survive.
            foreach (BadDebtTaxDetail detail in details)
            {
                // A new command is built for each detail, so parameters never carry over between
                // rows.
                using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;

                insertCommand.CommandText =
                @"
                        INSERT INTO BadDebtTaxDetails
                        (
                            BadDebtRecordId,
                            LineNo,
                            TaxCategory,
                            TaxRate,
                            GrossAmount,
                            TaxExcludedAmount,
                            TaxAmount
                        )
                        VALUES
                        (
                            $badDebtRecordId,
                            $lineNo,
                            $taxCategory,
                            $taxRate,
                            $grossAmount,
                            $taxExcludedAmount,
                            $taxAmount
                        );
                    ";

                insertCommand.Parameters.AddWithValue("$badDebtRecordId", badDebtRecordId);
                insertCommand.Parameters.AddWithValue("$lineNo", lineNo);
                // As with the header, a null TaxCategory becomes an empty string, which satisfies
                // the column's NOT NULL constraint. A missing TaxRate is stored as NULL.
                insertCommand.Parameters.AddWithValue("$taxCategory", detail.TaxCategory ?? "");
                insertCommand.Parameters.AddWithValue("$taxRate", detail.TaxRate.HasValue ? detail.TaxRate.Value : DBNull.Value);
                insertCommand.Parameters.AddWithValue("$grossAmount", detail.GrossAmount);
                insertCommand.Parameters.AddWithValue("$taxExcludedAmount", detail.TaxExcludedAmount);
                insertCommand.Parameters.AddWithValue("$taxAmount", detail.TaxAmount);

                insertCommand.ExecuteNonQuery();

                lineNo++;
            }

            // Only reached when every insert succeeded; nothing written inside the transaction is
            // visible to other connections until this commit.
            transaction.Commit();
        }
        catch
        {
            // Undoes the delete together with any inserts already made, then rethrows the original
            // exception so callers still see the failure.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns the detail lines of one bad-debt record in LineNo order, with Id as a tiebreak. An
    /// Id with no lines, or one that does not exist, gives an empty list.
    /// </summary>
    public static List<BadDebtTaxDetail> LoadBadDebtTaxDetails(long badDebtRecordId)
    {
        InitializeDatabase();

        var list = new List<BadDebtTaxDetail>();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText =
        @"
                SELECT
                    Id,
                    BadDebtRecordId,
                    LineNo,
                    TaxCategory,
                    TaxRate,
                    GrossAmount,
                    TaxExcludedAmount,
                    TaxAmount
                FROM BadDebtTaxDetails
                WHERE BadDebtRecordId = $badDebtRecordId
                ORDER BY LineNo, Id;
            ";

        // The record Id is passed as a parameter, not built into the SQL text.
        command.Parameters.AddWithValue("$badDebtRecordId", badDebtRecordId);

        using var reader = command.ExecuteReader();

        // Indexes follow the SELECT list: LineNo is read as a 32-bit integer and the amounts
        // through GetDecimal, as in LoadBadDebtRecords.
        while (reader.Read())
        {
            list.Add(new BadDebtTaxDetail
            {
                Id = reader.GetInt64(0),
                BadDebtRecordId = reader.GetInt64(1),
                LineNo = reader.GetInt32(2),
                TaxCategory = GetString(reader, 3),
                TaxRate = reader.IsDBNull(4) ? null : reader.GetDecimal(4),
                GrossAmount = reader.GetDecimal(5),
                TaxExcludedAmount = reader.GetDecimal(6),
                TaxAmount = reader.GetDecimal(7)
            });
        }

        // Because SaveBadDebtTaxDetails renumbers on every save, the returned LineNo values run 1,
        // 2, 3 and so on without gaps for lines written by that method.
        return list;
    }

    #endregion
}
