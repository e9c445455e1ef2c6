/*
 * Reads and writes receipts in the SQLite Receipts table. ReceiptColumns fixes the column order
 * that ReadReceipt reads by index, so both loaders share it and the two must change together.
 * AddReceiptParameters serves both the insert and the update, so the two statements must use the
 * same parameter names. Ids without a value are stored as NULL, null text is stored as an empty
 * string, and ReceiptDate is stored as yyyy-MM-dd text. Each method opens its own connection after
 * InitializeDatabase.
 */
using Microsoft.Data.Sqlite;

namespace VelviVex;

public static partial class DataService
{
    /// <summary>
    /// Order matters: ReadReceipt reads index 0 as Id through index 10 as CustomerCompanyName.
    /// </summary>
    private const string ReceiptColumns =
        """
            Id,
            ReceiptNumber,
            PaymentId,
            InvoiceDocumentId,
            CustomerId,
            ReceiptDate,
            Amount,
            PaymentMethod,
            Description,
            Note,
            CustomerCompanyName
        """;

    /// <summary>
    /// Newest receipts come first, and Id breaks ties between receipts on the same day.
    /// </summary>
    public static List<ReceiptRecord> LoadReceipts()
    {
        InitializeDatabase();

        var receipts =
            new List<ReceiptRecord>();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var cmd =
            connection.CreateCommand();

        // Only the constant column list is spliced into the SQL text. Nothing the user supplies is
        // spliced in.
        cmd.CommandText =
            $"""
                SELECT {ReceiptColumns}
                FROM Receipts
                ORDER BY ReceiptDate DESC, Id DESC;
            """;

        using var reader =
            cmd.ExecuteReader();

        while (reader.Read())
        {
            receipts.Add(ReadReceipt(reader));
        }

        return receipts;
    }

    /// <summary>
    /// Null when no receipt has that id.
    /// </summary>
    public static ReceiptRecord? LoadReceipt(long receiptId)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var cmd =
            connection.CreateCommand();

        // LIMIT 1 and the single Read below mean at most one receipt is returned.
        cmd.CommandText =
            $"""
                SELECT {ReceiptColumns}
                FROM Receipts
                WHERE Id = $id
                LIMIT 1;
            """;

        cmd.Parameters.AddWithValue("$id", receiptId);

        using var reader =
            cmd.ExecuteReader();

        return reader.Read()
            ? ReadReceipt(reader)
            : null;
    }

    /// <summary>
    /// A receipt touches no ledger entry: the payment or invoice it is for is already booked.
    /// Returns the new id.
    /// </summary>
    public static long SaveReceipt(ReceiptRecord receipt)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var cmd =
            connection.CreateCommand();

        // CreatedAt and UpdatedAt are both bound to this one $now value, so a new receipt starts
        // with the two equal.
        var now =
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // The INSERT and SELECT last_insert_rowid() run as one command on the same connection. The
        // INSERT yields no rows, so ExecuteScalar returns the id of the row just inserted.
        cmd.CommandText =
            """
                INSERT INTO Receipts
                (
                    ReceiptNumber,
                    PaymentId,
                    InvoiceDocumentId,
                    CustomerId,
                    ReceiptDate,
                    Amount,
                    PaymentMethod,
                    Description,
                    Note,
                    CustomerCompanyName,
                    CreatedAt,
                    UpdatedAt
                )
                VALUES
                (
                    $receiptNumber,
                    $paymentId,
                    $invoiceDocumentId,
                    $customerId,
                    $receiptDate,
                    $amount,
                    $paymentMethod,
                    $description,
                    $note,
                    $customerCompanyName,
                    $now,
                    $now
                );

                SELECT last_insert_rowid();
            """;

        AddReceiptParameters(cmd, receipt);
        cmd.Parameters.AddWithValue("$now", now);

        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Rewrites the receipt and its UpdatedAt; an unknown id throws.
    /// </summary>
    public static void UpdateReceipt(ReceiptRecord receipt)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var cmd =
            connection.CreateCommand();

        cmd.CommandText =
            """
                UPDATE Receipts
                SET
                    ReceiptNumber = $receiptNumber,
                    PaymentId = $paymentId,
                    InvoiceDocumentId = $invoiceDocumentId,
                    CustomerId = $customerId,
                    ReceiptDate = $receiptDate,
                    Amount = $amount,
                    PaymentMethod = $paymentMethod,
                    Description = $description,
                    Note = $note,
                    CustomerCompanyName = $customerCompanyName,
                    UpdatedAt = $updatedAt
                WHERE Id = $id;
            """;

        AddReceiptParameters(cmd, receipt);
        cmd.Parameters.AddWithValue("$id", receipt.Id);
        cmd.Parameters.AddWithValue(
            "$updatedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        // Zero affected rows means no receipt has receipt.Id. This is raised as an exception, so
        // the caller cannot mistake it for a successful save.
        if (cmd.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException(
                "更新対象の領収書が見つかりません。");
        }
    }

    /// <summary>
    /// Deleting an id that does not exist affects no rows and is not reported, unlike
    /// UpdateReceipt.
    /// </summary>
    public static void DeleteReceipt(long receiptId)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var cmd =
            connection.CreateCommand();

        cmd.CommandText =
            """
                DELETE FROM Receipts
                WHERE Id = $id;
            """;

        cmd.Parameters.AddWithValue("$id", receiptId);

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by SaveReceipt and UpdateReceipt. A nullable id without a value is bound as DBNull,
    /// so the column becomes NULL rather than 0, and null text is bound as an empty string.
    /// </summary>
    private static void AddReceiptParameters(
        SqliteCommand cmd,
        ReceiptRecord receipt)
    {
        cmd.Parameters.AddWithValue("$receiptNumber", receipt.ReceiptNumber ?? "");
        cmd.Parameters.AddWithValue(
            "$paymentId",
            receipt.PaymentId.HasValue
                ? receipt.PaymentId.Value
                : DBNull.Value);
        cmd.Parameters.AddWithValue(
            "$invoiceDocumentId",
            receipt.InvoiceDocumentId.HasValue
                ? receipt.InvoiceDocumentId.Value
                : DBNull.Value);
        cmd.Parameters.AddWithValue(
            "$customerId",
            receipt.CustomerId.HasValue
                ? receipt.CustomerId.Value
                : DBNull.Value);
        // Only the date part is stored, so any time of day on ReceiptDate is dropped and reads
        // back as midnight.
        cmd.Parameters.AddWithValue(
            "$receiptDate",
            receipt.ReceiptDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$amount", receipt.Amount);
        cmd.Parameters.AddWithValue("$paymentMethod", receipt.PaymentMethod ?? "");
        cmd.Parameters.AddWithValue("$description", receipt.Description ?? "");
        cmd.Parameters.AddWithValue("$note", receipt.Note ?? "");
        cmd.Parameters.AddWithValue("$customerCompanyName", receipt.CustomerCompanyName ?? "");
    }

    /// <summary>
    /// Reads by column index in ReceiptColumns order. Nullable id columns are checked with IsDBNull
    /// first, text columns go through GetString, and the stored date text is turned back into a
    /// DateTime with DateTime.Parse.
    /// </summary>
    private static ReceiptRecord ReadReceipt(SqliteDataReader reader)
    {
        return new ReceiptRecord
        {
            Id = reader.GetInt64(0),
            ReceiptNumber = GetString(reader, 1),
            PaymentId =
                reader.IsDBNull(2)
                    ? null
                    : reader.GetInt64(2),
            InvoiceDocumentId =
                reader.IsDBNull(3)
                    ? null
                    : reader.GetInt64(3),
            CustomerId =
                reader.IsDBNull(4)
                    ? null
                    : reader.GetInt64(4),
            ReceiptDate =
                DateTime.Parse(reader.GetString(5)),
            Amount = reader.GetDecimal(6),
            PaymentMethod = GetString(reader, 7),
            Description = GetString(reader, 8),
            Note = GetString(reader, 9),
            CustomerCompanyName = GetString(reader, 10)
        };
    }
}
