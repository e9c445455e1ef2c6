/*
 * Stores and reads estimate documents in a SQLite database: it rewrites an estimate's header and
 * line items, lists estimate headers, loads one estimate with its lines and deletes one, and it
 * also issues the next delivery document number for a year. Each method calls InitializeDatabase
 * first and then opens its own connection from ConnectionString, which is disposed when the method
 * returns, so no connection or state carries over between calls. Writes run inside one transaction
 * that is committed at the end, or rolled back on any exception before that exception is rethrown.
 * Every query on the Documents table filters on DocumentType = 'Estimate', while detail rows are
 * matched on DocumentId alone.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace VelviVex;

public static partial class DataService
{
    /// <summary>
    /// Overwrites the stored estimate whose Id is document.Id with the values in document, and
    /// replaces all of its line items. The header UPDATE runs first. If it matches no estimate, an
    /// InvalidOperationException rolls everything back, so the detail rows are never touched.
    /// DocumentNumber, SourceDocumentId and DocumentType are not in the SET list, so they keep
    /// their stored values.
    /// </summary>
    public static void UpdateEstimate(SalesDocument document)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        // Every command below must have its Transaction set to this object. The delete-then-insert
        // of details is atomic only because all of these commands share it.
        using var transaction =
            connection.BeginTransaction();

        try
        {
            using (var updateCommand =
                connection.CreateCommand())
            {
                updateCommand.Transaction =
                    transaction;

                // Each $name placeholder is bound by name below and needs a matching AddWithValue
                // call, or executing the command fails. The DocumentType condition keeps an Id
                // that belongs to another document type from being overwritten.
                updateCommand.CommandText = @"
                    UPDATE Documents
                    SET
                        CustomerId = $customerId,
                        IssueDate = $issueDate,
                        DueDate = $dueDate,
                        Subject = $subject,
                        PersonInCharge = $personInCharge,
                        Notes = $notes,
                        PaymentTerms = $paymentTerms,
                        Subtotal = $subtotal,
                        TaxAmount = $taxAmount,
                        TotalAmount = $totalAmount,
                        Status = $status,

                        CustomerCompanyName = $customerCompanyName,
                        CustomerDepartmentName = $customerDepartmentName,
                        CustomerContactName = $customerContactName,
                        CustomerHonorific = $customerHonorific,
                        CustomerPostalCode = $customerPostalCode,
                        CustomerAddress = $customerAddress,
                        CustomerPhone = $customerPhone,
                        CustomerFax = $customerFax,
                        CustomerEmail = $customerEmail,

                        IssuerCompanyName = $issuerCompanyName,
                        IssuerPostalCode = $issuerPostalCode,
                        IssuerAddress = $issuerAddress,
                        IssuerPhone = $issuerPhone,
                        IssuerFax = $issuerFax,
                        IssuerEmail = $issuerEmail,
                        IssuerInvoiceRegistrationNumber =
                            $issuerInvoiceRegistrationNumber,
                        IssuerBankName = $issuerBankName,
                        IssuerBankBranchName = $issuerBankBranchName,
                        IssuerBankAccountType = $issuerBankAccountType,
                        IssuerBankAccountNumber = $issuerBankAccountNumber,
                        IssuerBankAccountHolder = $issuerBankAccountHolder,

                        UpdatedAt = $updatedAt
                    WHERE Id = $id
                      AND DocumentType = 'Estimate';
                ";

                // A null CustomerId is stored as SQL NULL rather than as a number, and
                // LoadEstimate maps NULL back to null.
                updateCommand.Parameters.AddWithValue(
                    "$customerId",
                    document.CustomerId.HasValue
                        ? document.CustomerId.Value
                        : DBNull.Value);
                // Dates are stored as fixed-width yyyy-MM-dd text. That lets ORDER BY IssueDate in
                // LoadEstimates sort chronologically, and DateTime.Parse reads the value back on
                // load.
                updateCommand.Parameters.AddWithValue(
                    "$issueDate",
                    document.IssueDate.ToString("yyyy-MM-dd"));
                // A missing due date becomes NULL, which LoadEstimate turns back into a null
                // DueDate instead of passing it to DateTime.Parse.
                updateCommand.Parameters.AddWithValue(
                    "$dueDate",
                    document.DueDate.HasValue
                        ? document.DueDate.Value.ToString("yyyy-MM-dd")
                        : DBNull.Value);
                // Null text fields here and below are written as empty strings rather than NULL,
                // so these columns never receive NULL from this method.
                updateCommand.Parameters.AddWithValue(
                    "$subject",
                    document.Subject ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$personInCharge",
                    document.PersonInCharge ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$notes",
                    document.Notes ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$paymentTerms",
                    document.PaymentTerms ?? "");
                // Money values are passed as decimal and read back with GetDecimal. The three
                // totals are stored exactly as given and are not recomputed from the detail rows.
                updateCommand.Parameters.AddWithValue(
                    "$subtotal",
                    document.Subtotal);
                updateCommand.Parameters.AddWithValue(
                    "$taxAmount",
                    document.TaxAmount);
                updateCommand.Parameters.AddWithValue(
                    "$totalAmount",
                    document.TotalAmount);
                // Unlike the other text fields, a null Status falls back to "Saved" instead of an
                // empty string.
                updateCommand.Parameters.AddWithValue(
                    "$status",
                    document.Status ?? "Saved");

                // Customer name and address fields are stored on the document row itself, next to
                // CustomerId, so LoadEstimate reads them from Documents without any join.
                updateCommand.Parameters.AddWithValue(
                    "$customerCompanyName",
                    document.CustomerCompanyName ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$customerDepartmentName",
                    document.CustomerDepartmentName ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$customerContactName",
                    document.CustomerContactName ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$customerHonorific",
                    document.CustomerHonorific ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$customerPostalCode",
                    document.CustomerPostalCode ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$customerAddress",
                    document.CustomerAddress ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$customerPhone",
                    document.CustomerPhone ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$customerFax",
                    document.CustomerFax ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$customerEmail",
                    document.CustomerEmail ?? "");

                // Issuer fields, including the bank account fields, are stored per document in the
                // same way, with each null written as empty text.
                updateCommand.Parameters.AddWithValue(
                    "$issuerCompanyName",
                    document.IssuerCompanyName ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerPostalCode",
                    document.IssuerPostalCode ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerAddress",
                    document.IssuerAddress ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerPhone",
                    document.IssuerPhone ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerFax",
                    document.IssuerFax ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerEmail",
                    document.IssuerEmail ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerInvoiceRegistrationNumber",
                    document.IssuerInvoiceRegistrationNumber ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerBankName",
                    document.IssuerBankName ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerBankBranchName",
                    document.IssuerBankBranchName ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerBankAccountType",
                    document.IssuerBankAccountType ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerBankAccountNumber",
                    document.IssuerBankAccountNumber ?? "");
                updateCommand.Parameters.AddWithValue(
                    "$issuerBankAccountHolder",
                    document.IssuerBankAccountHolder ?? "");

                // UpdatedAt uses local time in yyyy-MM-dd HH:mm:ss form, taken when the parameters
                // are built.
                updateCommand.Parameters.AddWithValue(
                    "$updatedAt",
                    DateTime.Now.ToString(
                        "yyyy-MM-dd HH:mm:ss"));

                updateCommand.Parameters.AddWithValue(
                    "$id",
                    document.Id);

                // ExecuteNonQuery returns how many rows the UPDATE changed. A result of 0 means no
                // row had this Id together with DocumentType 'Estimate'.
                var updatedRows =
                    updateCommand.ExecuteNonQuery();

                if (updatedRows == 0)
                {
                    // The catch below rolls back and rethrows this exception, so the caller sees
                    // it and the detail delete never runs.
                    throw new InvalidOperationException(
                        "更新対象の見積書が見つかりません。");
                }
            }

            // Details are replaced wholesale: every existing row for the document is deleted and
            // the current list is reinserted, with no row-by-row matching. This delete filters
            // only on DocumentId, and it runs only after the UPDATE above has confirmed that the
            // Id belongs to an estimate.
            using (var deleteDetailsCommand =
                connection.CreateCommand())
            {
                deleteDetailsCommand.Transaction =
                    transaction;

                deleteDetailsCommand.CommandText = @"
                    DELETE FROM DocumentDetails
                    WHERE DocumentId = $documentId;
                ";

                deleteDetailsCommand.Parameters.AddWithValue(
                    "$documentId",
                    document.Id);

                deleteDetailsCommand.ExecuteNonQuery();
            }

            var lineNo = 1;

            // An empty Details list leaves the estimate with no detail rows after commit. Each
            // iteration creates and disposes its own command, and each command must join the
            // transaction.
            foreach (var detail in document.Details)
            {
                using var insertCommand =
                    connection.CreateCommand();

                insertCommand.Transaction =
                    transaction;

                insertCommand.CommandText = @"
                    INSERT INTO DocumentDetails
                    (
                        DocumentId,
                        LineNo,
                        ProductId,
                        Description,
                        Quantity,
                        Unit,
                        UnitPrice,
                        TaxRate,
                        Amount,
                        Note
                    )
                    VALUES
                    (
                        $documentId,
                        $lineNo,
                        $productId,
                        $description,
                        $quantity,
                        $unit,
                        $unitPrice,
                        $taxRate,
                        $amount,
                        $note
                    );
                ";

                // The detail Id column is not part of this INSERT, so the Id values on the detail
                // objects are not written.
                insertCommand.Parameters.AddWithValue(
                    "$documentId",
                    document.Id);

                insertCommand.Parameters.AddWithValue(
                    "$lineNo",
                    lineNo);

                // A detail without a ProductId is stored with NULL, which LoadEstimate reads back
                // as null.
                insertCommand.Parameters.AddWithValue(
                    "$productId",
                    detail.ProductId.HasValue
                        ? detail.ProductId.Value
                        : DBNull.Value);

                insertCommand.Parameters.AddWithValue(
                    "$description",
                    detail.Description ?? "");

                insertCommand.Parameters.AddWithValue(
                    "$quantity",
                    detail.Quantity);

                insertCommand.Parameters.AddWithValue(
                    "$unit",
                    detail.Unit ?? "");

                insertCommand.Parameters.AddWithValue(
                    "$unitPrice",
                    detail.UnitPrice);

                insertCommand.Parameters.AddWithValue(
                    "$taxRate",
                    detail.TaxRate);

                // Amount is stored as supplied; it is not derived here from Quantity, UnitPrice or
                // TaxRate.
                insertCommand.Parameters.AddWithValue(
                    "$amount",
                    detail.Amount);

                insertCommand.Parameters.AddWithValue(
                    "$note",
                    detail.Note ?? "");

                insertCommand.ExecuteNonQuery();

                lineNo++;
            }

            // Commit is reached only after the header update, the detail delete and every insert
            // have succeeded.
            transaction.Commit();
        }
        catch
        {
            // Rollback undoes partial work, such as a detail delete followed by a failing insert.
            // The bare throw rethrows the original exception with its stack trace intact.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns a summary row for every estimate, or an empty list when there are none. Only the
    /// columns selected below are filled, so DueDate, SourceDocumentId, the other customer fields,
    /// the issuer fields and Details keep their SalesDocument defaults. Use LoadEstimate to get a
    /// complete document.
    /// </summary>
    public static List<SalesDocument> LoadEstimates()
    {
        InitializeDatabase();

        var documents =
            new List<SalesDocument>();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // Newest issue date comes first, and estimates that share a date are ordered by higher Id
        // first.
        command.CommandText = @"
                SELECT
                    Id,
                    DocumentNumber,
                    CustomerId,
                    IssueDate,
                    Subject,
                    PersonInCharge,
                    Notes,
                    PaymentTerms,
                    Subtotal,
                    TaxAmount,
                    TotalAmount,
                    Status,
                    CustomerCompanyName
                FROM Documents
                WHERE DocumentType = 'Estimate'
                ORDER BY IssueDate DESC, Id DESC;
            ";

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            // Reader ordinals follow the SELECT column order, so adding or removing a column in
            // the query shifts every index after it. An IssueDate that DateTime.Parse cannot read
            // throws, and the whole list is abandoned.
            documents.Add(
                new SalesDocument
                {
                    Id = reader.GetInt64(0),
                    DocumentNumber =
                        GetString(reader, 1),

                    CustomerId =
                        reader.IsDBNull(2)
                            ? null
                            : reader.GetInt64(2),

                    IssueDate =
                        DateTime.Parse(
                            reader.GetString(3)),

                    Subject =
                        GetString(reader, 4),

                    PersonInCharge =
                        GetString(reader, 5),

                    Notes =
                        GetString(reader, 6),

                    PaymentTerms =
                        GetString(reader, 7),

                    Subtotal =
                        reader.GetDecimal(8),

                    TaxAmount =
                        reader.GetDecimal(9),

                    TotalAmount =
                        reader.GetDecimal(10),

                    Status =
                        GetString(reader, 11),

                    CustomerCompanyName =
                        GetString(reader, 12)
                });
        }

        return documents;
    }

    /// <summary>
    /// Loads one estimate with every header field and its detail rows, using two queries on the
    /// same connection. Returns null when no estimate has this Id, including when the Id belongs to
    /// another document type.
    /// </summary>
    public static SalesDocument? LoadEstimate(
        long documentId)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        // Declared outside the first using block so that it outlives the header reader and can
        // receive the detail rows afterwards.
        SalesDocument? document = null;

        using (var command =
            connection.CreateCommand())
        {
            command.CommandText = @"
                    SELECT
                        Id,
                        DocumentNumber,
                        SourceDocumentId,
                        CustomerId,
                        IssueDate,
                        DueDate,
                        Subject,
                        PersonInCharge,
                        Notes,
                        PaymentTerms,
                        Subtotal,
                        TaxAmount,
                        TotalAmount,
                        Status,

                        CustomerCompanyName,
                        CustomerDepartmentName,
                        CustomerContactName,
                        CustomerHonorific,
                        CustomerPostalCode,
                        CustomerAddress,
                        CustomerPhone,
                        CustomerFax,
                        CustomerEmail,

                        IssuerCompanyName,
                        IssuerPostalCode,
                        IssuerAddress,
                        IssuerPhone,
                        IssuerFax,
                        IssuerEmail,
                        IssuerInvoiceRegistrationNumber,
                        IssuerBankName,
                        IssuerBankBranchName,
                        IssuerBankAccountType,
                        IssuerBankAccountNumber,
                        IssuerBankAccountHolder
                    FROM Documents
                    WHERE Id = $id
                      AND DocumentType = 'Estimate'
                    LIMIT 1;
                ";

            command.Parameters.AddWithValue(
                "$id",
                documentId);

            using var reader =
                command.ExecuteReader();

            // With no row, the detail query below is skipped entirely and the caller gets null.
            if (!reader.Read())
            {
                return null;
            }

            // Indexes are positions in the SELECT above. Because 2 is SourceDocumentId and 3 is
            // CustomerId, every later field sits one position further on than in LoadEstimates,
            // for example IssueDate at 4 instead of 3.
            document =
                new SalesDocument
                {
                    Id = reader.GetInt64(0),
                    DocumentNumber =
                        GetString(reader, 1),

                    SourceDocumentId =
                        reader.IsDBNull(2)
                            ? null
                            : reader.GetInt64(2),

                    CustomerId =
                        reader.IsDBNull(3)
                            ? null
                            : reader.GetInt64(3),

                    IssueDate =
                        DateTime.Parse(
                            reader.GetString(4)),

                    DueDate =
                        reader.IsDBNull(5)
                            ? null
                            : DateTime.Parse(
                                reader.GetString(5)),

                    Subject =
                        GetString(reader, 6),

                    PersonInCharge =
                        GetString(reader, 7),

                    Notes =
                        GetString(reader, 8),

                    PaymentTerms =
                        GetString(reader, 9),

                    Subtotal =
                        reader.GetDecimal(10),

                    TaxAmount =
                        reader.GetDecimal(11),

                    TotalAmount =
                        reader.GetDecimal(12),

                    Status =
                        GetString(reader, 13),

                    CustomerCompanyName =
                        GetString(reader, 14),
                    CustomerDepartmentName =
                        GetString(reader, 15),
                    CustomerContactName =
                        GetString(reader, 16),
                    CustomerHonorific =
                        GetString(reader, 17),
                    CustomerPostalCode =
                        GetString(reader, 18),
                    CustomerAddress =
                        GetString(reader, 19),
                    CustomerPhone =
                        GetString(reader, 20),
                    CustomerFax =
                        GetString(reader, 21),
                    CustomerEmail =
                        GetString(reader, 22),

                    IssuerCompanyName =
                        GetString(reader, 23),
                    IssuerPostalCode =
                        GetString(reader, 24),
                    IssuerAddress =
                        GetString(reader, 25),
                    IssuerPhone =
                        GetString(reader, 26),
                    IssuerFax =
                        GetString(reader, 27),
                    IssuerEmail =
                        GetString(reader, 28),
                    IssuerInvoiceRegistrationNumber =
                        GetString(reader, 29),
                    IssuerBankName =
                        GetString(reader, 30),
                    IssuerBankBranchName =
                        GetString(reader, 31),
                    IssuerBankAccountType =
                        GetString(reader, 32),
                    IssuerBankAccountNumber =
                        GetString(reader, 33),
                    IssuerBankAccountHolder =
                        GetString(reader, 34)
                };
        }

        // The first reader was disposed when its using block ended, so this second command runs on
        // the same connection with no open reader.
        using (var command =
            connection.CreateCommand())
        {
            // Rows come back in the LineNo order written by UpdateEstimate, with Id breaking ties
            // between equal line numbers.
            command.CommandText = @"
                    SELECT
                        Id,
                        ProductId,
                        Description,
                        Quantity,
                        Unit,
                        UnitPrice,
                        TaxRate,
                        Amount,
                        Note
                    FROM DocumentDetails
                    WHERE DocumentId = $documentId
                    ORDER BY LineNo, Id;
                ";

            command.Parameters.AddWithValue(
                "$documentId",
                documentId);

            using var reader =
                command.ExecuteReader();

            while (reader.Read())
            {
                // document is non-null here because the no-row case returned earlier. Each row is
                // appended in query order.
                document.Details.Add(
                    new SalesDocumentDetail
                    {
                        Id = reader.GetInt64(0),

                        ProductId =
                            reader.IsDBNull(1)
                                ? null
                                : reader.GetInt64(1),

                        Description =
                            GetString(reader, 2),

                        Quantity =
                            reader.GetDecimal(3),

                        Unit =
                            GetString(reader, 4),

                        UnitPrice =
                            reader.GetDecimal(5),

                        TaxRate =
                            reader.GetDecimal(6),

                        Amount =
                            reader.GetDecimal(7),

                        Note =
                            GetString(reader, 8)
                    });
            }
        }

        return document;
    }

    /// <summary>
    /// Removes an estimate and all of its detail rows in one transaction. Details are deleted
    /// first. If the Documents delete then matches no estimate, the exception rolls the detail
    /// delete back as well, so detail rows under a non-estimate document with the same Id stay in
    /// place.
    /// </summary>
    public static void DeleteEstimate(
        long documentId)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var transaction =
            connection.BeginTransaction();

        try
        {
            using (var deleteDetailsCommand =
                connection.CreateCommand())
            {
                deleteDetailsCommand.Transaction =
                    transaction;

                deleteDetailsCommand.CommandText = @"
                    DELETE FROM DocumentDetails
                    WHERE DocumentId = $documentId;
                ";

                deleteDetailsCommand.Parameters.AddWithValue(
                    "$documentId",
                    documentId);

                deleteDetailsCommand.ExecuteNonQuery();
            }

            using (var deleteDocumentCommand =
                connection.CreateCommand())
            {
                deleteDocumentCommand.Transaction =
                    transaction;

                deleteDocumentCommand.CommandText = @"
                    DELETE FROM Documents
                    WHERE Id = $id
                      AND DocumentType = 'Estimate';
                ";

                deleteDocumentCommand.Parameters.AddWithValue(
                    "$id",
                    documentId);

                var deletedRows =
                    deleteDocumentCommand.ExecuteNonQuery();

                // Zero rows means the Id is unknown or does not belong to an estimate, and the
                // throw below triggers the rollback.
                if (deletedRows == 0)
                {
                    throw new InvalidOperationException(
                        "削除対象の見積書が見つかりません。");
                }
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Builds the next delivery number for the year of issueDate, in the form
    /// DEL-&lt;year&gt;-NNNN, by taking the highest stored number with that prefix and adding one.
    /// If the highest stored number ends in 0041, the result ends in 0042. If there is none, the
    /// result ends in 0001. The method only reads and writes nothing.
    /// </summary>
    public static string GetNextDeliveryNumber(
        DateTime issueDate)
    {
        InitializeDatabase();

        var prefix = $"DEL-{issueDate.Year}-";

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // ORDER BY DocumentNumber DESC compares text, which matches numeric order only while
        // suffixes have the same width. The four-digit padding below keeps them equal, so 0009
        // sorts before 0010.
        command.CommandText = @"
                SELECT DocumentNumber
                FROM Documents
                WHERE DocumentType = 'Delivery'
                  AND DocumentNumber LIKE $prefix
                ORDER BY DocumentNumber DESC
                LIMIT 1;
            ";

        // The % wildcard is appended to the parameter value rather than written into the SQL, so
        // LIKE matches every number that starts with the prefix.
        command.Parameters.AddWithValue(
            "$prefix",
            prefix + "%");

        // ExecuteScalar returns the first column of the top row, or null when no delivery number
        // has this prefix.
        var result = command.ExecuteScalar();

        var nextNumber = 1;

        if (result != null &&
            result != DBNull.Value)
        {
            var lastNumber =
                result.ToString() ?? "";

            // SQLite's LIKE ignores ASCII case, so the prefix is tested again here before the
            // suffix is cut off at the prefix length.
            if (lastNumber.StartsWith(prefix))
            {
                var suffix =
                    lastNumber[prefix.Length..];

                // A suffix that is not an integer leaves nextNumber at 1 instead of throwing.
                if (int.TryParse(
                    suffix,
                    out var parsedNumber))
                {
                    nextNumber = parsedNumber + 1;
                }
            }
        }

        // The "0000" format pads to at least four digits: 42 becomes 0042, while 12345 keeps all
        // five digits.
        return prefix + nextNumber.ToString("0000");
    }
}
