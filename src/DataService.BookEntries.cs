/*
 * Reads and writes the bookkeeping tables in a SQLite database: book entries with their
 * per-tax-rate detail lines, bad-debt recovery records with their own detail lines, named items
 * grouped by type, and a single company-settings row. Each public method calls InitializeDatabase,
 * then opens its own connection from ConnectionString and disposes it when it returns, so callers
 * hold no connection state between calls. Dates go in as "yyyy-MM-dd" text and are parsed back
 * with DateTime.Parse on load. Absent text values are written as empty strings and absent rates or
 * settlement dates as SQL NULL. Detail lines for a parent are rewritten as a whole set inside a
 * transaction.
 */
using Microsoft.Data.Sqlite;

namespace VelviVex;

public static partial class DataService
{
    /// <summary>
    /// Inserts one recovery record and writes the new row id and the insert timestamp back onto the
    /// passed object, so the caller can use record.Id right away, for example to save its tax
    /// details with SaveBadDebtRecoveryTaxDetails.
    /// </summary>
    public static void SaveBadDebtRecoveryRecord(
        BadDebtRecoveryRecord record)
    {
        // InitializeDatabase runs before the connection is opened, as in every method in this
        // class.
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // A single timestamp string is taken once and used for both CreatedAt and UpdatedAt, so a
        // new row always starts with the two equal; it has whole-second precision, so a time such
        // as 10:15:42.731 is stored as 10:15:42.
        string now =
            DateTime.Now
                .ToString("yyyy-MM-dd HH:mm:ss");

        // The INSERT and SELECT last_insert_rowid() run as one command on one connection, because
        // last_insert_rowid reports the last insert made on that same connection; run on another
        // connection it would not give this row's id.
        command.CommandText = @"
                INSERT INTO BadDebtRecoveryRecords
                (
                    BadDebtRecordId,
                    RecoveryDate,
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
                    $badDebtRecordId,
                    $recoveryDate,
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

        command.Parameters.AddWithValue(
            "$badDebtRecordId",
            record.BadDebtRecordId);

        // Only the date part is stored, so any time of day on RecoveryDate is dropped and comes
        // back as midnight when loaded.
        command.Parameters.AddWithValue(
            "$recoveryDate",
            record.RecoveryDate
                .ToString("yyyy-MM-dd"));

        command.Parameters.AddWithValue(
            "$grossAmount",
            record.GrossAmount);

        command.Parameters.AddWithValue(
            "$taxExcludedAmount",
            record.TaxExcludedAmount);

        command.Parameters.AddWithValue(
            "$taxAmount",
            record.TaxAmount);

        // A null category is saved as an empty string rather than NULL, so after a load round trip
        // the value depends on how the empty string is read back.
        command.Parameters.AddWithValue(
            "$taxCategory",
            record.TaxCategory ?? "");

        // A missing rate is stored as SQL NULL, which LoadBadDebtRecoveryRecords turns back into a
        // null TaxRate.
        command.Parameters.AddWithValue(
            "$taxRate",
            record.TaxRate.HasValue
                ? record.TaxRate.Value
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$note",
            record.Note ?? "");

        command.Parameters.AddWithValue(
            "$createdAt",
            now);

        command.Parameters.AddWithValue(
            "$updatedAt",
            now);

        // ExecuteScalar yields the id from the trailing SELECT, which Convert.ToInt64 turns into
        // the long stored on the record.
        object? result =
            command.ExecuteScalar();

        record.Id =
            Convert.ToInt64(result);

        // CreatedAt and UpdatedAt are parsed from the exact string that was saved, so the object
        // matches the stored row to the second rather than carrying the sub-second part of
        // DateTime.Now.
        record.CreatedAt =
            DateTime.Parse(now);

        record.UpdatedAt =
            DateTime.Parse(now);
    }

    /// <summary>
    /// Returns every recovery record in the table, in no way filtered by the bad-debt record it
    /// belongs to; an empty table gives an empty list, never null.
    /// </summary>
    public static List<BadDebtRecoveryRecord>
        LoadBadDebtRecoveryRecords()
    {
        InitializeDatabase();

        List<BadDebtRecoveryRecord> records =
            new();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // Column order here fixes the ordinals read below, so adding or moving a column means
        // renumbering every reader call after it.
        command.CommandText = @"
                SELECT
                    Id,
                    BadDebtRecordId,
                    RecoveryDate,
                    GrossAmount,
                    TaxExcludedAmount,
                    TaxAmount,
                    TaxCategory,
                    TaxRate,
                    Note,
                    CreatedAt,
                    UpdatedAt
                FROM BadDebtRecoveryRecords
                ORDER BY RecoveryDate, Id;
            ";

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            // Ordinal 7 is checked for NULL before reading, so a record saved without a rate loads
            // with TaxRate null instead of failing in GetDecimal.
            records.Add(new BadDebtRecoveryRecord
            {
                Id =
                    reader.GetInt64(0),

                BadDebtRecordId =
                    reader.GetInt64(1),

                RecoveryDate =
                    DateTime.Parse(
                        reader.GetString(2)),

                GrossAmount =
                    reader.GetDecimal(3),

                TaxExcludedAmount =
                    reader.GetDecimal(4),

                TaxAmount =
                    reader.GetDecimal(5),

                TaxCategory =
                    GetString(reader, 6),

                TaxRate =
                    reader.IsDBNull(7)
                        ? null
                        : reader.GetDecimal(7),

                Note =
                    GetString(reader, 8),

                CreatedAt =
                    DateTime.Parse(
                        reader.GetString(9)),

                UpdatedAt =
                    DateTime.Parse(
                        reader.GetString(10))
            });
        }

        return records;
    }

    /// <summary>
    /// Replaces the whole set of tax detail lines for one recovery record with the given list:
    /// existing lines are deleted and the list is inserted in order, all within one transaction.
    /// </summary>
    public static void SaveBadDebtRecoveryTaxDetails(
        long badDebtRecoveryRecordId,
        List<BadDebtRecoveryTaxDetail> details)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        // The delete and all inserts share this transaction, so a failure part way leaves the
        // earlier lines in place rather than a partial set.
        using var transaction =
            connection.BeginTransaction();

        try
        {
            using var deleteCommand =
                connection.CreateCommand();

            // Microsoft.Data.Sqlite requires a command run while a transaction is open on its
            // connection to have that transaction assigned, otherwise execution throws.
            deleteCommand.Transaction =
                transaction;

            deleteCommand.CommandText =
                "DELETE FROM BadDebtRecoveryTaxDetails WHERE BadDebtRecoveryRecordId = $badDebtRecoveryRecordId;";

            deleteCommand.Parameters.AddWithValue(
                "$badDebtRecoveryRecordId",
                badDebtRecoveryRecordId);

            // Deleting first makes the method a full replace; an empty details list therefore
            // removes all lines for the record and inserts none.
            deleteCommand.ExecuteNonQuery();

            // Line numbers are assigned from list position, not taken from the detail objects: a
            // list of three details is stored as LineNo 1, 2 and 3, whatever LineNo values they
            // carried.
            int lineNo = 1;

            foreach (
                BadDebtRecoveryTaxDetail detail
                in details)
            {
                // A new command is built per detail; the parameter set is rebuilt each time, so no
                // values carry over from the previous line.
                using var insertCommand =
                    connection.CreateCommand();

                insertCommand.Transaction =
                    transaction;

                insertCommand.CommandText = @"
                        INSERT INTO BadDebtRecoveryTaxDetails
                        (
                            BadDebtRecoveryRecordId,
                            LineNo,
                            TaxCategory,
                            TaxRate,
                            GrossAmount,
                            TaxExcludedAmount,
                            TaxAmount
                        )
                        VALUES
                        (
                            $badDebtRecoveryRecordId,
                            $lineNo,
                            $taxCategory,
                            $taxRate,
                            $grossAmount,
                            $taxExcludedAmount,
                            $taxAmount
                        );
                    ";

                insertCommand.Parameters.AddWithValue(
                    "$badDebtRecoveryRecordId",
                    badDebtRecoveryRecordId);

                insertCommand.Parameters.AddWithValue(
                    "$lineNo",
                    lineNo);

                insertCommand.Parameters.AddWithValue(
                    "$taxCategory",
                    detail.TaxCategory ?? "");

                // A null rate becomes SQL NULL so the loader can restore it as null.
                insertCommand.Parameters.AddWithValue(
                    "$taxRate",
                    detail.TaxRate.HasValue
                        ? detail.TaxRate.Value
                        : DBNull.Value);

                insertCommand.Parameters.AddWithValue(
                    "$grossAmount",
                    detail.GrossAmount);

                insertCommand.Parameters.AddWithValue(
                    "$taxExcludedAmount",
                    detail.TaxExcludedAmount);

                insertCommand.Parameters.AddWithValue(
                    "$taxAmount",
                    detail.TaxAmount);

                insertCommand.ExecuteNonQuery();

                lineNo++;
            }

            // Commit happens only after every insert has succeeded.
            transaction.Commit();
        }
        catch
        {
            // Any exception from the delete or an insert rolls the transaction back and is then
            // rethrown unchanged, so the caller still sees the original error.
            transaction.Rollback();

            throw;
        }
    }

    /// <summary>
    /// Loads the detail lines of one recovery record; an id with no lines, or no such record,
    /// returns an empty list.
    /// </summary>
    public static List<BadDebtRecoveryTaxDetail>
        LoadBadDebtRecoveryTaxDetails(
            long badDebtRecoveryRecordId)
    {
        InitializeDatabase();

        List<BadDebtRecoveryTaxDetail>
            details = new();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // Rows come back in LineNo order, which matches list position at save time; Id settles any
        // equal line numbers.
        command.CommandText = @"
                SELECT
                    Id,
                    BadDebtRecoveryRecordId,
                    LineNo,
                    TaxCategory,
                    TaxRate,
                    GrossAmount,
                    TaxExcludedAmount,
                    TaxAmount
                FROM BadDebtRecoveryTaxDetails
                WHERE BadDebtRecoveryRecordId =
                    $badDebtRecoveryRecordId
                ORDER BY LineNo, Id;
            ";

        command.Parameters.AddWithValue(
            "$badDebtRecoveryRecordId",
            badDebtRecoveryRecordId);

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            // The rate at ordinal 4 is NULL-checked so lines saved without a rate load with
            // TaxRate null.
            details.Add(new BadDebtRecoveryTaxDetail
            {
                Id =
                    reader.GetInt64(0),

                BadDebtRecoveryRecordId =
                    reader.GetInt64(1),

                LineNo =
                    reader.GetInt32(2),

                TaxCategory =
                    GetString(reader, 3),

                TaxRate =
                    reader.IsDBNull(4)
                        ? null
                        : reader.GetDecimal(4),

                GrossAmount =
                    reader.GetDecimal(5),

                TaxExcludedAmount =
                    reader.GetDecimal(6),

                TaxAmount =
                    reader.GetDecimal(7)
            });
        }

        return details;
    }

    /// <summary>
    /// Inserts one book entry and, when the database reports an id, assigns it to entry.Id so the
    /// caller can then save the entry's tax details.
    /// </summary>
    public static void AddEntry(BookEntry entry)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
                INSERT INTO BookEntries
                    (
                        Date,
                        Type,
                        Item,
                        Amount,
                        TaxExcludedAmount,
                        TaxAmount,
                        TaxCategory,
                        TaxRate,
                        PaymentMethod,
                        SettlementDueDate,
                        SettlementDate,
                        SettlementStatus,
                        Note
                    )
                VALUES
                    (
                        $date,
                        $type,
                        $item,
                        $amount,
                        $taxExcludedAmount,
                        $taxAmount,
                        $taxCategory,
                        $taxRate,
                        $paymentMethod,
                        $settlementDueDate,
                        $settlementDate,
                        $settlementStatus,
                        $note
                    );
            ";

        // Only the date part is stored; the entry reloads with a midnight time.
        command.Parameters.AddWithValue(
            "$date",
            entry.Date.ToString("yyyy-MM-dd"));

        command.Parameters.AddWithValue(
            "$type",
            entry.Type);

        command.Parameters.AddWithValue(
            "$item",
            entry.Item);

        command.Parameters.AddWithValue(
            "$amount",
            entry.Amount);

        command.Parameters.AddWithValue(
            "$taxExcludedAmount",
            entry.TaxExcludedAmount);

        command.Parameters.AddWithValue(
            "$taxAmount",
            entry.TaxAmount);

        command.Parameters.AddWithValue(
            "$taxCategory",
            entry.TaxCategory ?? "");

        command.Parameters.AddWithValue(
            "$taxRate",
            entry.TaxRate.HasValue
                ? entry.TaxRate.Value
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$paymentMethod",
            entry.PaymentMethod ?? "");

        // A missing due date is stored as NULL, and a present one as "yyyy-MM-dd" text, matching
        // the null check in LoadEntries.
        command.Parameters.AddWithValue(
            "$settlementDueDate",
            entry.SettlementDueDate.HasValue
                ? entry.SettlementDueDate.Value
                    .ToString("yyyy-MM-dd")
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$settlementDate",
            entry.SettlementDate.HasValue
                ? entry.SettlementDate.Value
                    .ToString("yyyy-MM-dd")
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$settlementStatus",
            entry.SettlementStatus ?? "");

        command.Parameters.AddWithValue(
            "$note",
            entry.Note ?? "");

        // The insert runs first on its own; the same command and connection are then reused for
        // last_insert_rowid, which only reports inserts made on this connection.
        command.ExecuteNonQuery();

        command.CommandText =
            "SELECT last_insert_rowid();";

        // The insert's parameters are removed because the SELECT uses none of them.
        command.Parameters.Clear();

        object? result =
            command.ExecuteScalar();

        // Id is only set when the query returns a real value; otherwise entry.Id keeps whatever it
        // held before the call.
        if (
            result != null &&
            result != DBNull.Value)
        {
            entry.Id =
                Convert.ToInt64(result);
        }
    }

    /// <summary>
    /// Returns all book entries as new objects; an empty table yields an empty list.
    /// </summary>
    public static List<BookEntry> LoadEntries()
    {
        InitializeDatabase();

        List<BookEntry> entries =
            new();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // Ordinals below follow this SELECT list, so changing it means updating every reader index
        // after the change.
        command.CommandText = @"
                SELECT
                    Id,
                    Date,
                    Type,
                    Item,
                    Amount,
                    TaxExcludedAmount,
                    TaxAmount,
                    TaxCategory,
                    TaxRate,
                    PaymentMethod,
                    SettlementDueDate,
                    SettlementDate,
                    SettlementStatus,
                    Note
                FROM BookEntries
                ORDER BY Date;
            ";

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            // Settlement due date and settlement date are NULL-checked, so an entry saved without
            // them loads with null instead of a parse failure.
            entries.Add(new BookEntry
            {
                Id =
                    reader.GetInt64(0),

                Date =
                    DateTime.Parse(
                        reader.GetString(1)),

                Type =
                    reader.GetString(2),

                Item =
                    reader.GetString(3),

                Amount =
                    reader.GetDecimal(4),

                TaxExcludedAmount =
                    reader.GetDecimal(5),

                TaxAmount =
                    reader.GetDecimal(6),

                TaxCategory =
                    GetString(reader, 7),

                TaxRate =
                    reader.IsDBNull(8)
                        ? null
                        : reader.GetDecimal(8),

                PaymentMethod =
                    GetString(reader, 9),

                SettlementDueDate =
                    reader.IsDBNull(10)
                        ? null
                        : DateTime.Parse(
                            reader.GetString(10)),

                SettlementDate =
                    reader.IsDBNull(11)
                        ? null
                        : DateTime.Parse(
                            reader.GetString(11)),

                SettlementStatus =
                    GetString(reader, 12),

                Note =
                    GetString(reader, 13)
            });
        }

        return entries;
    }

    /// <summary>
    /// Overwrites every stored column of the row whose Id equals entry.Id with the entry's current
    /// values.
    /// </summary>
    public static void UpdateEntry(
        BookEntry entry)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // If no row has that Id, the UPDATE changes nothing and no error is raised, since the
        // affected-row count is not checked.
        command.CommandText = @"
                UPDATE BookEntries
                SET
                    Date = $date,
                    Type = $type,
                    Item = $item,
                    Amount = $amount,
                    TaxExcludedAmount = $taxExcludedAmount,
                    TaxAmount = $taxAmount,
                    TaxCategory = $taxCategory,
                    TaxRate = $taxRate,
                    PaymentMethod = $paymentMethod,
                    SettlementDueDate = $settlementDueDate,
                    SettlementDate = $settlementDate,
                    SettlementStatus = $settlementStatus,
                    Note = $note
                WHERE Id = $id;
            ";

        command.Parameters.AddWithValue(
            "$date",
            entry.Date.ToString("yyyy-MM-dd"));

        command.Parameters.AddWithValue(
            "$type",
            entry.Type);

        command.Parameters.AddWithValue(
            "$item",
            entry.Item);

        command.Parameters.AddWithValue(
            "$amount",
            entry.Amount);

        command.Parameters.AddWithValue(
            "$taxExcludedAmount",
            entry.TaxExcludedAmount);

        command.Parameters.AddWithValue(
            "$taxAmount",
            entry.TaxAmount);

        // Null strings are written as empty strings, the same as in AddEntry, so an update keeps
        // the same null handling as an insert.
        command.Parameters.AddWithValue(
            "$taxCategory",
            entry.TaxCategory ?? "");

        command.Parameters.AddWithValue(
            "$taxRate",
            entry.TaxRate.HasValue
                ? entry.TaxRate.Value
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$paymentMethod",
            entry.PaymentMethod ?? "");

        command.Parameters.AddWithValue(
            "$settlementDueDate",
            entry.SettlementDueDate.HasValue
                ? entry.SettlementDueDate.Value
                    .ToString("yyyy-MM-dd")
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$settlementDate",
            entry.SettlementDate.HasValue
                ? entry.SettlementDate.Value
                    .ToString("yyyy-MM-dd")
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$settlementStatus",
            entry.SettlementStatus ?? "");

        command.Parameters.AddWithValue(
            "$note",
            entry.Note ?? "");

        // The row is chosen only by Id; an entry that was never saved, and so has no assigned Id,
        // matches no stored row unless its Id value happens to exist.
        command.Parameters.AddWithValue(
            "$id",
            entry.Id);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes a book entry together with its tax detail lines in one transaction, so either both
    /// go or neither does.
    /// </summary>
    public static void DeleteEntry(
        long id)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var transaction =
            connection.BeginTransaction();

        try
        {
            using var command =
                connection.CreateCommand();

            command.Transaction =
                transaction;

            // Detail lines are removed before the entry itself, so the two deletes are applied as
            // one step on commit.
            command.CommandText =
                "DELETE " +
                "FROM BookEntryTaxDetails " +
                "WHERE BookEntryId = $id;";

            command.Parameters.AddWithValue(
                "$id",
                id);

            command.ExecuteNonQuery();

            command.CommandText =
                "DELETE FROM BookEntries WHERE Id = $id;";

            // The parameter is cleared and added again for the second statement, which reuses the
            // same command and the same id.
            command.Parameters.Clear();

            command.Parameters.AddWithValue(
                "$id",
                id);

            command.ExecuteNonQuery();

            transaction.Commit();
        }
        catch
        {
            // On any failure both deletes are undone and the exception is rethrown.
            transaction.Rollback();

            throw;
        }
    }

    /// <summary>
    /// Replaces all tax detail lines of one book entry with the given list, following the same
    /// delete-then-insert pattern inside one transaction as SaveBadDebtRecoveryTaxDetails.
    /// </summary>
    public static void SaveBookEntryTaxDetails(
        long bookEntryId,
        List<BookEntryTaxDetail> details)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var transaction =
            connection.BeginTransaction();

        try
        {
            using var deleteCommand =
                connection.CreateCommand();

            // The command must carry the open transaction, as Microsoft.Data.Sqlite rejects
            // commands run without it while one is active on the connection.
            deleteCommand.Transaction =
                transaction;

            deleteCommand.CommandText =
                "DELETE FROM BookEntryTaxDetails WHERE BookEntryId = $bookEntryId;";

            deleteCommand.Parameters.AddWithValue(
                "$bookEntryId",
                bookEntryId);

            // After this delete, an empty details list leaves the entry with no lines at all.
            deleteCommand.ExecuteNonQuery();

            // LineNo comes from list order starting at 1, so the list order decides how lines are
            // numbered and later loaded.
            int lineNo = 1;

            foreach (
                BookEntryTaxDetail detail
                in details
            )
            {
                using var insertCommand =
                    connection.CreateCommand();

                insertCommand.Transaction =
                    transaction;

                insertCommand.CommandText = @"
                        INSERT INTO BookEntryTaxDetails
                            (
                                BookEntryId,
                                LineNo,
                                TaxCategory,
                                TaxRate,
                                GrossAmount,
                                TaxExcludedAmount,
                                TaxAmount
                            )
                        VALUES
                            (
                                $bookEntryId,
                                $lineNo,
                                $taxCategory,
                                $taxRate,
                                $grossAmount,
                                $taxExcludedAmount,
                                $taxAmount
                            );
                    ";

                insertCommand.Parameters.AddWithValue(
                    "$bookEntryId",
                    bookEntryId);

                insertCommand.Parameters.AddWithValue(
                    "$lineNo",
                    lineNo);

                insertCommand.Parameters.AddWithValue(
                    "$taxCategory",
                    detail.TaxCategory ?? "");

                // A null rate is stored as SQL NULL, matched by the NULL check in
                // LoadBookEntryTaxDetails.
                insertCommand.Parameters.AddWithValue(
                    "$taxRate",
                    detail.TaxRate.HasValue
                        ? detail.TaxRate.Value
                        : DBNull.Value);

                insertCommand.Parameters.AddWithValue(
                    "$grossAmount",
                    detail.GrossAmount);

                insertCommand.Parameters.AddWithValue(
                    "$taxExcludedAmount",
                    detail.TaxExcludedAmount);

                insertCommand.Parameters.AddWithValue(
                    "$taxAmount",
                    detail.TaxAmount);

                insertCommand.ExecuteNonQuery();

                lineNo++;
            }

            // Commit only runs once the delete and every insert have succeeded.
            transaction.Commit();
        }
        catch
        {
            // Rolling back restores the previous lines, and rethrowing passes the original error
            // to the caller.
            transaction.Rollback();

            throw;
        }
    }

    /// <summary>
    /// Loads the detail lines of one book entry in LineNo order; a missing entry or one without
    /// lines gives an empty list.
    /// </summary>
    public static List<BookEntryTaxDetail>
        LoadBookEntryTaxDetails(
            long bookEntryId)
    {
        InitializeDatabase();

        List<BookEntryTaxDetail> details =
            new();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
                SELECT
                    Id,
                    BookEntryId,
                    LineNo,
                    TaxCategory,
                    TaxRate,
                    GrossAmount,
                    TaxExcludedAmount,
                    TaxAmount
                FROM BookEntryTaxDetails
                WHERE BookEntryId = $bookEntryId
                ORDER BY LineNo, Id;
            ";

        command.Parameters.AddWithValue(
            "$bookEntryId",
            bookEntryId);

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            details.Add(new BookEntryTaxDetail
            {
                Id =
                    reader.GetInt64(0),

                BookEntryId =
                    reader.GetInt64(1),

                LineNo =
                    reader.GetInt32(2),

                TaxCategory =
                    GetString(reader, 3),

                TaxRate =
                    reader.IsDBNull(4)
                        ? null
                        : reader.GetDecimal(4),

                GrossAmount =
                    reader.GetDecimal(5),

                TaxExcludedAmount =
                    reader.GetDecimal(6),

                TaxAmount =
                    reader.GetDecimal(7)
            });
        }

        return details;
    }

    /// <summary>
    /// Returns the names stored for one type, in Id order; a type with no rows gives an empty list.
    /// </summary>
    public static List<string> LoadItems(
        string type)
    {
        InitializeDatabase();

        var items = new List<string>();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // The type must match exactly as stored, since the comparison is a plain equality on the
        // parameter.
        command.CommandText = @"
                SELECT Name
                FROM Items
                WHERE Type = $type
                ORDER BY Id;
            ";

        command.Parameters.AddWithValue(
            "$type",
            type);

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            items.Add(
                reader.GetString(0));
        }

        return items;
    }

    /// <summary>
    /// Adds a name under a type; INSERT OR IGNORE means a row that would break a constraint on
    /// Items is skipped with no error instead of being inserted.
    /// </summary>
    public static void AddItem(
        string type,
        string name)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
                INSERT OR IGNORE INTO Items
                    (Type, Name)
                VALUES
                    ($type, $name);
            ";

        command.Parameters.AddWithValue(
            "$type",
            type);

        command.Parameters.AddWithValue(
            "$name",
            name);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes every Items row matching both type and name; if none match, the call does nothing
    /// and raises no error.
    /// </summary>
    public static void DeleteItem(
        string type,
        string name)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
                DELETE FROM Items
                WHERE Type = $type
                  AND Name = $name;
            ";

        command.Parameters.AddWithValue(
            "$type",
            type);

        command.Parameters.AddWithValue(
            "$name",
            name);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Loads the single settings row with Id 1, or returns null when that row does not exist.
    /// </summary>
    public static CompanySettings?
        LoadCompanySettings()
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
                SELECT
                    CompanyName,
                    PostalCode,
                    Address,
                    Address2,
                    Phone,
                    Fax,
                    Email,
                    InvoiceRegistrationNumber,
                    BankName,
                    BankBranchName,
                    BankAccountType,
                    BankAccountNumber,
                    BankAccountHolder
                FROM CompanySettings
                WHERE Id = 1;
            ";

        using var reader =
            command.ExecuteReader();

        // A missing row is reported as null rather than as an object with empty fields, so callers
        // must check for null.
        if (!reader.Read())
            return null;

        // Every column is read through GetString by ordinal, in the same order as the SELECT list
        // above.
        return new CompanySettings
        {
            CompanyName =
                GetString(reader, 0),

            PostalCode =
                GetString(reader, 1),

            Address =
                GetString(reader, 2),

            Address2 =
                GetString(reader, 3),

            Phone =
                GetString(reader, 4),

            Fax =
                GetString(reader, 5),

            Email =
                GetString(reader, 6),

            InvoiceRegistrationNumber =
                GetString(reader, 7),

            BankName =
                GetString(reader, 8),

            BankBranchName =
                GetString(reader, 9),

            BankAccountType =
                GetString(reader, 10),

            BankAccountNumber =
                GetString(reader, 11),

            BankAccountHolder =
                GetString(reader, 12)
        };
    }
}
