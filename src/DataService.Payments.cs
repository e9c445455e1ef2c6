/*
 * Keeps invoices and payment records in SQLite in step with their ledger entries, as one part of
 * the shared DataService class. It deletes an invoice together with its lines and linked ledger
 * entry, builds a new invoice from a delivery document, and numbers, saves and edits payments.
 * Each public method calls InitializeDatabase and opens its own connection. Every method except
 * GetNextPaymentNumber does all of its writes in one transaction, which is committed at the end or
 * rolled back, with the exception rethrown, on any failure. A payment tied to an invoice writes
 * its settlement fields onto that invoice's ledger entry, while a payment without an invoice owns
 * its own ledger entry, whose Id is kept in Payments.BookEntryId.
 */
using System;
using Microsoft.Data.Sqlite;

namespace VelviVex;

public static partial class DataService
{
    /// <summary>
    /// Removes one invoice, its detail lines and, if it has one, its ledger entry with that entry's
    /// tax rows, all in a single transaction. If documentId is not a row of DocumentType 'Invoice',
    /// it throws InvalidOperationException and nothing is kept.
    /// </summary>
    public static void DeleteInvoice(long documentId)
    {
        // The schema is ensured before the connection opens, so the tables queried below exist
        // even on a fresh database.
        InitializeDatabase();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        // Every command below is bound to this transaction. This lets the throw further down undo
        // the detail delete that has already run.
        using var transaction = connection.BeginTransaction();

        try
        {
            // The ledger link has to be read before the document row is deleted, because once that
            // row is gone nothing is left to find the BookEntryId by.
            long? bookEntryId = null;

            using (var selectCommand = connection.CreateCommand())
            {
                selectCommand.Transaction = transaction;
                selectCommand.CommandText = """
                        SELECT BookEntryId
                        FROM Documents
                        WHERE Id = $id
                          AND DocumentType = 'Invoice'
                        LIMIT 1;
                    """;
                selectCommand.Parameters.AddWithValue("$id", documentId);

                // ExecuteScalar returns null when no invoice row matches and DBNull when the row
                // exists but has no ledger entry. In both cases bookEntryId stays null and the
                // ledger deletes are skipped.
                var value = selectCommand.ExecuteScalar();

                if (value != null && value != DBNull.Value)
                {
                    bookEntryId = Convert.ToInt64(value);
                }
            }

            // Detail lines are removed by DocumentId alone, without checking the document type. If
            // the id belongs to a non-invoice document, the zero-row check below throws, and the
            // rollback restores these lines.
            using (var deleteDetailCommand = connection.CreateCommand())
            {
                deleteDetailCommand.Transaction = transaction;
                deleteDetailCommand.CommandText = """
                    DELETE FROM DocumentDetails
                    WHERE DocumentId = $documentId;
                """;
                deleteDetailCommand.Parameters.AddWithValue("$documentId", documentId);
                deleteDetailCommand.ExecuteNonQuery();
            }

            using (var deleteDocumentCommand = connection.CreateCommand())
            {
                deleteDocumentCommand.Transaction = transaction;
                deleteDocumentCommand.CommandText = """
                    DELETE FROM Documents
                    WHERE Id = $id
                      AND DocumentType = 'Invoice';
                """;
                deleteDocumentCommand.Parameters.AddWithValue("$id", documentId);

                // The type filter makes the affected count the real check that the target is an
                // invoice. For example, a delivery's id deletes 0 rows here, so the method throws
                // and rolls back.
                var affected = deleteDocumentCommand.ExecuteNonQuery();

                if (affected == 0)
                {
                    throw new InvalidOperationException("削除対象の請求書が見つかりません。");
                }
            }

            // This only runs when the invoice carried a ledger link. Tax detail rows for the entry
            // are removed before the entry itself, so none remain that refer to a deleted
            // BookEntries row.
            if (bookEntryId.HasValue)
            {
                using (var deleteTax = connection.CreateCommand())
                {
                    deleteTax.Transaction = transaction;
                    deleteTax.CommandText = "DELETE FROM BookEntryTaxDetails WHERE BookEntryId = $bookEntryId;";
                    deleteTax.Parameters.AddWithValue("$bookEntryId", bookEntryId.Value);
                    deleteTax.ExecuteNonQuery();
                }

                using (var deleteBookEntry = connection.CreateCommand())
                {
                    deleteBookEntry.Transaction = transaction;
                    deleteBookEntry.CommandText = "DELETE FROM BookEntries WHERE Id = $id;";
                    deleteBookEntry.Parameters.AddWithValue("$id", bookEntryId.Value);
                    deleteBookEntry.ExecuteNonQuery();
                }
            }

            // Commit is reached only after the document delete matched a row. Any earlier
            // exception goes to the catch instead.
            transaction.Commit();
        }
        catch
        {
            // The rollback undoes every delete already run in this call, and the bare throw passes
            // the original exception and stack trace on to the caller.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Copies a delivery document into a new 'Saved' invoice and returns the new invoice's Id. It
    /// also copies the delivery's lines and writes the invoice's ledger entry. The invoice gets a
    /// fresh yearly number and the given issueDate, while the delivery's other header fields,
    /// including its due date and amounts, are carried over unchanged.
    /// </summary>
    public static long CreateInvoiceFromDelivery(long deliveryDocumentId, DateTime issueDate)
    {
        // The delivery is loaded before any connection or transaction is opened here. A missing
        // delivery therefore throws before anything is written.
        var delivery = LoadDelivery(deliveryDocumentId);

        if (delivery == null)
        {
            throw new InvalidOperationException(
                "変換元の納品書が見つかりません。");
        }

        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var transaction =
            connection.BeginTransaction();

        try
        {
            // The invoice number is the issue year's prefix followed by a four-digit sequence. For
            // example, an issueDate in a year Y gives the prefix "INV-Y-".
            var prefix =
                $"INV-{issueDate.Year}-";

            string invoiceNumber;

            using (
                var selectCommand =
                    connection.CreateCommand())
            {
                selectCommand.Transaction =
                    transaction;

                // Ordering DocumentNumber descending as text and taking one row yields the highest
                // zero-padded number with this prefix. For example, "INV-Y-0012" sorts above
                // "INV-Y-0009".
                selectCommand.CommandText =
                    """
                        SELECT DocumentNumber
                        FROM Documents
                        WHERE DocumentType = 'Invoice'
                          AND DocumentNumber LIKE $prefix
                        ORDER BY DocumentNumber DESC
                        LIMIT 1;
                    """;

                // The trailing % makes LIKE a prefix match, so only numbers from the same issue
                // year are considered.
                selectCommand.Parameters
                    .AddWithValue(
                        "$prefix",
                        prefix + "%");

                var value =
                    selectCommand.ExecuteScalar();

                // Counting starts at 1. It stays there when no invoice with this prefix exists
                // yet, or when the latest number's suffix is not an integer.
                var nextNumber = 1;

                if (value != null &&
                    value != DBNull.Value)
                {
                    var currentValue =
                        value.ToString()
                        ?? "";

                    // The StartsWith check keeps the Substring safe, since the suffix is cut only
                    // from a value known to begin with the prefix.
                    if (currentValue.StartsWith(prefix))
                    {
                        var suffix =
                            currentValue.Substring(
                                prefix.Length);

                        // Worked example: the latest value "INV-Y-0041" gives the suffix "0041",
                        // which parses to 41, so nextNumber is 42. A suffix such as "0041a" fails
                        // the parse and the count restarts at 1.
                        if (int.TryParse(
                            suffix,
                            out var currentNumber))
                        {
                            nextNumber =
                                currentNumber + 1;
                        }
                    }
                }

                // The "0000" format pads to at least four digits, so 42 becomes "0042" and 7
                // becomes "0007". Values of 10000 and above print all of their digits.
                invoiceNumber =
                    prefix +
                    nextNumber.ToString("0000");
            }

            using (var command =
                connection.CreateCommand())
            {
                command.Transaction =
                    transaction;

                // The INSERT and SELECT last_insert_rowid() run as one command text on this
                // connection. ExecuteScalar below therefore returns the new invoice's Id.
                // SourceDocumentId records the delivery this invoice came from.
                command.CommandText =
                    """
                    INSERT INTO Documents
                    (
                        DocumentType,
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
                        IssuerBankAccountHolder,

                        CreatedAt,
                        UpdatedAt
                    )
                    VALUES
                    (
                        'Invoice',
                        $documentNumber,
                        $sourceDocumentId,
                        $customerId,
                        $issueDate,
                        $dueDate,
                        $subject,
                        $personInCharge,
                        $notes,
                        $paymentTerms,
                        $subtotal,
                        $taxAmount,
                        $totalAmount,
                        'Saved',

                        $customerCompanyName,
                        $customerDepartmentName,
                        $customerContactName,
                        $customerHonorific,
                        $customerPostalCode,
                        $customerAddress,
                        $customerPhone,
                        $customerFax,
                        $customerEmail,

                        $issuerCompanyName,
                        $issuerPostalCode,
                        $issuerAddress,
                        $issuerPhone,
                        $issuerFax,
                        $issuerEmail,
                        $issuerInvoiceRegistrationNumber,
                        $issuerBankName,
                        $issuerBankBranchName,
                        $issuerBankAccountType,
                        $issuerBankAccountNumber,
                        $issuerBankAccountHolder,

                        $createdAt,
                        $updatedAt
                    );

                    SELECT last_insert_rowid();
                """;

                command.Parameters.AddWithValue(
                    "$documentNumber",
                    invoiceNumber);

                // SourceDocumentId links the new invoice back to the delivery it was converted
                // from.
                command.Parameters.AddWithValue(
                    "$sourceDocumentId",
                    delivery.Id);

                // A delivery without a customer stores NULL rather than 0, so the invoice keeps
                // the same missing link.
                command.Parameters.AddWithValue(
                    "$customerId",
                    delivery.CustomerId.HasValue
                        ? delivery.CustomerId.Value
                        : DBNull.Value);

                command.Parameters.AddWithValue(
                    "$issueDate",
                    issueDate.ToString("yyyy-MM-dd"));

                // Dates are stored as "yyyy-MM-dd" text, and a missing due date is stored as SQL
                // NULL rather than an empty string.
                command.Parameters.AddWithValue(
                    "$dueDate",
                    delivery.DueDate.HasValue
                        ? delivery.DueDate.Value.ToString(
                            "yyyy-MM-dd")
                        : DBNull.Value);

                // Null text fields from the delivery are written as empty strings, so these
                // columns never receive NULL from this method.
                command.Parameters.AddWithValue(
                    "$subject",
                    delivery.Subject ?? "");

                command.Parameters.AddWithValue(
                    "$personInCharge",
                    delivery.PersonInCharge ?? "");

                command.Parameters.AddWithValue(
                    "$notes",
                    delivery.Notes ?? "");

                command.Parameters.AddWithValue(
                    "$paymentTerms",
                    delivery.PaymentTerms ?? "");

                // The invoice takes the delivery's totals as they are; nothing is recalculated
                // from the detail lines.
                command.Parameters.AddWithValue(
                    "$subtotal",
                    delivery.Subtotal);

                command.Parameters.AddWithValue(
                    "$taxAmount",
                    delivery.TaxAmount);

                command.Parameters.AddWithValue(
                    "$totalAmount",
                    delivery.TotalAmount);

                // The customer and issuer name, address and bank fields are snapshots copied from
                // the delivery. The invoice keeps these values even if the customer or issuer
                // records change later.
                command.Parameters.AddWithValue(
                    "$customerCompanyName",
                    delivery.CustomerCompanyName
                    ?? "");

                command.Parameters.AddWithValue(
                    "$customerDepartmentName",
                    delivery.CustomerDepartmentName
                    ?? "");

                command.Parameters.AddWithValue(
                    "$customerContactName",
                    delivery.CustomerContactName
                    ?? "");

                command.Parameters.AddWithValue(
                    "$customerHonorific",
                    delivery.CustomerHonorific
                    ?? "");

                command.Parameters.AddWithValue(
                    "$customerPostalCode",
                    delivery.CustomerPostalCode
                    ?? "");

                command.Parameters.AddWithValue(
                    "$customerAddress",
                    delivery.CustomerAddress
                    ?? "");

                command.Parameters.AddWithValue(
                    "$customerPhone",
                    delivery.CustomerPhone
                    ?? "");

                command.Parameters.AddWithValue(
                    "$customerFax",
                    delivery.CustomerFax
                    ?? "");

                command.Parameters.AddWithValue(
                    "$customerEmail",
                    delivery.CustomerEmail
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerCompanyName",
                    delivery.IssuerCompanyName
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerPostalCode",
                    delivery.IssuerPostalCode
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerAddress",
                    delivery.IssuerAddress
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerPhone",
                    delivery.IssuerPhone
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerFax",
                    delivery.IssuerFax
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerEmail",
                    delivery.IssuerEmail
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerInvoiceRegistrationNumber",
                    delivery.IssuerInvoiceRegistrationNumber
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerBankName",
                    delivery.IssuerBankName
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerBankBranchName",
                    delivery.IssuerBankBranchName
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerBankAccountType",
                    delivery.IssuerBankAccountType
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerBankAccountNumber",
                    delivery.IssuerBankAccountNumber
                    ?? "");

                command.Parameters.AddWithValue(
                    "$issuerBankAccountHolder",
                    delivery.IssuerBankAccountHolder
                    ?? "");

                // A single timestamp in local time is taken once, so CreatedAt and UpdatedAt of
                // the new row are identical.
                var now =
                    DateTime.Now.ToString(
                        "yyyy-MM-dd HH:mm:ss");

                command.Parameters.AddWithValue(
                    "$createdAt",
                    now);

                command.Parameters.AddWithValue(
                    "$updatedAt",
                    now);

                // The new invoice's Id comes from the last_insert_rowid() result. It is used as
                // the DocumentId of every copied line and passed to the ledger step below.
                var invoiceDocumentId =
                    Convert.ToInt64(
                        command.ExecuteScalar());

                // Lines are renumbered from 1 in the order delivery.Details yields them. The
                // delivery's own LineNo values are not copied.
                var lineNo = 1;

                // Each line gets its own command inside the same transaction. A delivery with no
                // lines produces an invoice header with no detail rows.
                foreach (
                    var detail
                    in delivery.Details)
                {
                    using (
                        var detailCommand =
                            connection.CreateCommand())
                    {
                        detailCommand.Transaction =
                            transaction;

                        detailCommand.CommandText =
                            """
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
                            """;

                        detailCommand.Parameters
                            .AddWithValue(
                                "$documentId",
                                invoiceDocumentId);

                        detailCommand.Parameters
                            .AddWithValue(
                                "$lineNo",
                                lineNo);

                        // A line without a product stores NULL for ProductId. Quantity, price, tax
                        // rate and amount are copied unchanged.
                        detailCommand.Parameters
                            .AddWithValue(
                                "$productId",
                                detail.ProductId
                                    .HasValue
                                    ? detail.ProductId.Value
                                    : DBNull.Value);

                        detailCommand.Parameters
                            .AddWithValue(
                                "$description",
                                detail.Description ?? "");

                        detailCommand.Parameters
                            .AddWithValue(
                                "$quantity",
                                detail.Quantity);

                        detailCommand.Parameters
                            .AddWithValue(
                                "$unit",
                                detail.Unit ?? "");

                        detailCommand.Parameters
                            .AddWithValue(
                                "$unitPrice",
                                detail.UnitPrice);

                        detailCommand.Parameters
                            .AddWithValue(
                                "$taxRate",
                                detail.TaxRate);

                        detailCommand.Parameters
                            .AddWithValue(
                                "$amount",
                                detail.Amount);

                        detailCommand.Parameters
                            .AddWithValue(
                                "$note",
                                detail.Note ?? "");

                        detailCommand
                            .ExecuteNonQuery();

                        lineNo++;
                    }
                }

                // The ledger entry is written inside the same transaction, with the new invoice's
                // number and issue date, as SaveInvoice does.
                delivery.DocumentNumber = invoiceNumber;
                // The loaded delivery object is changed in memory only; these two assignments make
                // the ledger step see the invoice's number and date instead of the delivery's.
                delivery.IssueDate = issueDate;

                // CreateOrUpdateInvoiceBookEntry is given this method's connection and
                // transaction, so its writes commit or roll back together with the invoice.
                CreateOrUpdateInvoiceBookEntry(
                    connection,
                    transaction,
                    invoiceDocumentId,
                    delivery);

                // Commit happens only after every line and the ledger entry are written. If any
                // fails, the catch rolls back the whole invoice and its number.
                transaction.Commit();

                // The return sits inside the using block, after the commit, so the caller gets the
                // Id only for an invoice that was committed.
                return invoiceDocumentId;
            }
        }
        catch
        {
            // A rollback here also releases the invoice number, so the next conversion for the
            // same year can take the same number again.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Works out the payment number that would follow the highest existing "PAY-year-" number for
    /// paymentDate's year, using the same steps as the invoice numbering. It reads without a
    /// transaction and writes nothing, so the returned value is only a proposal.
    /// </summary>
    public static string GetNextPaymentNumber(DateTime paymentDate)
    {
        InitializeDatabase();

        // For example, a payment date in year Y gives the prefix "PAY-Y-". An empty table gives
        // "PAY-Y-0001", and a latest "PAY-Y-0099" gives "PAY-Y-0100".
        var prefix =
            $"PAY-{paymentDate.Year}-";

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // Only PaymentNumber is used to pick the latest value, and no other column filters the
        // rows. The highest text value with the prefix wins.
        command.CommandText =
            """
            SELECT PaymentNumber
            FROM Payments
            WHERE PaymentNumber LIKE $prefix
            ORDER BY PaymentNumber DESC
            LIMIT 1;
            """;

        command.Parameters.AddWithValue(
            "$prefix",
            prefix + "%");

        var value =
            command.ExecuteScalar();

        // The number falls back to 1 when no row matches or the suffix after the prefix does not
        // parse as an int.
        var nextNumber = 1;

        if (value != null &&
            value != DBNull.Value)
        {
            var currentValue =
                value.ToString() ?? "";

            if (currentValue.StartsWith(prefix))
            {
                var suffix =
                    currentValue.Substring(
                        prefix.Length);

                if (int.TryParse(
                    suffix,
                    out var currentNumber))
                {
                    nextNumber =
                        currentNumber + 1;
                }
            }
        }

        return
            prefix +
            nextNumber.ToString("0000");
    }

    /// <summary>
    /// Inserts a new payment and links it to the ledger in one transaction, then returns the new
    /// Id. PaymentNumber is stored as given, or empty if null, and this method does not generate
    /// one.
    /// </summary>
    public static long SavePayment(
        PaymentRecord payment)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var transaction =
            connection.BeginTransaction();

        try
        {
            // The timestamp is local time with seconds, shared by CreatedAt and UpdatedAt.
            var now =
                DateTime.Now.ToString(
                    "yyyy-MM-dd HH:mm:ss");

            // The settlement date written to the row may be derived rather than taken as entered;
            // see GetEffectivePaymentSettlementDate for how an empty date is filled from the
            // status.
            var effectiveSettlementDate =
                GetEffectivePaymentSettlementDate(
                    payment);

            long paymentId;

            using (var command =
                connection.CreateCommand())
            {
                command.Transaction =
                    transaction;

                // BookEntryId is inserted as NULL. It is filled in later in this method only for a
                // payment that has no invoice.
                command.CommandText =
                    """
                        INSERT INTO Payments
                        (
                            PaymentNumber,
                            InvoiceDocumentId,
                            CustomerId,
                            PaymentDate,
                            Amount,
                            PaymentMethod,
                            SettlementDueDate,
                            SettlementDate,
                            SettlementStatus,
                            Note,
                            CustomerCompanyName,
                            BookEntryId,
                            CreatedAt,
                            UpdatedAt
                        )
                        VALUES
                        (
                            $paymentNumber,
                            $invoiceDocumentId,
                            $customerId,
                            $paymentDate,
                            $amount,
                            $paymentMethod,
                            $settlementDueDate,
                            $settlementDate,
                            $settlementStatus,
                            $note,
                            $customerCompanyName,
                            NULL,
                            $createdAt,
                            $updatedAt
                        );

                        SELECT last_insert_rowid();
                    """;

                command.Parameters.AddWithValue(
                    "$paymentNumber",
                    payment.PaymentNumber ?? "");

                command.Parameters.AddWithValue(
                    "$invoiceDocumentId",
                    payment.InvoiceDocumentId.HasValue
                        ? payment.InvoiceDocumentId.Value
                        : DBNull.Value);

                command.Parameters.AddWithValue(
                    "$customerId",
                    payment.CustomerId.HasValue
                        ? payment.CustomerId.Value
                        : DBNull.Value);

                command.Parameters.AddWithValue(
                    "$paymentDate",
                    payment.PaymentDate.ToString(
                        "yyyy-MM-dd"));

                command.Parameters.AddWithValue(
                    "$amount",
                    payment.Amount);

                command.Parameters.AddWithValue(
                    "$paymentMethod",
                    payment.PaymentMethod ?? "");

                command.Parameters.AddWithValue(
                    "$settlementDueDate",
                    payment.SettlementDueDate.HasValue
                        ? payment.SettlementDueDate.Value.ToString(
                            "yyyy-MM-dd")
                        : DBNull.Value);

                // The stored SettlementDate is the effective date, not payment.SettlementDate. A
                // settled payment with no date entered is saved with its PaymentDate here.
                command.Parameters.AddWithValue(
                    "$settlementDate",
                    effectiveSettlementDate.HasValue
                        ? effectiveSettlementDate.Value.ToString(
                            "yyyy-MM-dd")
                        : DBNull.Value);

                command.Parameters.AddWithValue(
                    "$settlementStatus",
                    payment.SettlementStatus ?? "");

                command.Parameters.AddWithValue(
                    "$note",
                    payment.Note ?? "");

                command.Parameters.AddWithValue(
                    "$customerCompanyName",
                    payment.CustomerCompanyName ?? "");

                command.Parameters.AddWithValue(
                    "$createdAt",
                    now);

                command.Parameters.AddWithValue(
                    "$updatedAt",
                    now);

                // The last_insert_rowid() result gives the new payment's Id, which the
                // direct-payment branch uses to store the ledger link.
                paymentId =
                    Convert.ToInt64(
                        command.ExecuteScalar());
            }

            // For a payment against an invoice, the settlement fields go onto the invoice's ledger
            // entry, and the payment keeps BookEntryId NULL. If the invoice has no ledger entry,
            // that helper does nothing.
            if (payment.InvoiceDocumentId.HasValue)
            {
                UpdateInvoiceBookEntrySettlement(
                    connection,
                    transaction,
                    payment.InvoiceDocumentId.Value,
                    payment);
            }
            else
            {
                // A payment with no invoice gets its own ledger entry. The returned Id is written
                // back to the payment row, so later updates can find and edit that entry.
                var bookEntryId =
                    CreateDirectPaymentBookEntry(
                        connection,
                        transaction,
                        payment);

                using var updatePaymentCommand =
                    connection.CreateCommand();

                updatePaymentCommand.Transaction =
                    transaction;

                updatePaymentCommand.CommandText =
                    """
                        UPDATE Payments
                        SET BookEntryId = $bookEntryId
                        WHERE Id = $id;
                    """;

                updatePaymentCommand.Parameters
                    .AddWithValue(
                        "$bookEntryId",
                        bookEntryId);

                updatePaymentCommand.Parameters
                    .AddWithValue(
                        "$id",
                        paymentId);

                updatePaymentCommand
                    .ExecuteNonQuery();
            }

            // The payment row and its ledger change are committed together; on failure the catch
            // removes both.
            transaction.Commit();

            return paymentId;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Overwrites an existing payment, found by payment.Id, and moves its ledger link to match the
    /// new state. It handles each switch between paying an invoice and paying directly inside one
    /// transaction. PaymentNumber and CreatedAt are left unchanged.
    /// </summary>
    public static void UpdatePayment(
        PaymentRecord payment)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var transaction =
            connection.BeginTransaction();

        try
        {
            // The stored invoice link and ledger link are read before the update. The later steps
            // depend on what the payment was before, not only on what it becomes.
            long? oldInvoiceDocumentId = null;
            long? oldBookEntryId = null;

            using (var selectCommand =
                connection.CreateCommand())
            {
                selectCommand.Transaction =
                    transaction;

                selectCommand.CommandText =
                    """
                        SELECT InvoiceDocumentId, BookEntryId
                        FROM Payments
                        WHERE Id = $id
                        LIMIT 1;
                    """;

                selectCommand.Parameters
                    .AddWithValue(
                        "$id",
                        payment.Id);

                using var reader =
                    selectCommand.ExecuteReader();

                // An unknown payment.Id throws here, before any write, and the catch rolls back
                // the empty transaction.
                if (!reader.Read())
                {
                    throw new InvalidOperationException(
                        "更新対象の入金記録が見つかりません。");
                }

                // Either column may be NULL. That maps to a null long?, meaning the payment had no
                // invoice or owned no ledger entry.
                oldInvoiceDocumentId =
                    reader.IsDBNull(0)
                        ? null
                        : reader.GetInt64(0);

                oldBookEntryId =
                    reader.IsDBNull(1)
                        ? null
                        : reader.GetInt64(1);
            }

            // The comparison is between a long and a long?, so it is true both when the payment
            // moves to another invoice and when the invoice link is removed. For example, old 5
            // and new null resets invoice 5.
            if (oldInvoiceDocumentId.HasValue &&
                oldInvoiceDocumentId.Value !=
                    payment.InvoiceDocumentId)
            {
                ResetInvoiceBookEntrySettlement(
                    connection,
                    transaction,
                    oldInvoiceDocumentId.Value);
            }

            // The effective settlement date is worked out once and written to the payment row. The
            // invoice helper below works it out again from the same payment.
            var effectiveSettlementDate =
                GetEffectivePaymentSettlementDate(
                    payment);

            using (var updateCommand =
                connection.CreateCommand())
            {
                updateCommand.Transaction =
                    transaction;

                // All editable columns are overwritten from payment, and null strings become empty
                // strings. BookEntryId is not touched here and is set in the branches below.
                updateCommand.CommandText =
                    """
                        UPDATE Payments
                        SET
                            InvoiceDocumentId = $invoiceDocumentId,
                            CustomerId = $customerId,
                            PaymentDate = $paymentDate,
                            Amount = $amount,
                            PaymentMethod = $paymentMethod,
                            SettlementDueDate = $settlementDueDate,
                            SettlementDate = $settlementDate,
                            SettlementStatus = $settlementStatus,
                            Note = $note,
                            CustomerCompanyName = $customerCompanyName,
                            UpdatedAt = $updatedAt
                        WHERE Id = $id;
                    """;

                updateCommand.Parameters.AddWithValue(
                    "$invoiceDocumentId",
                    payment.InvoiceDocumentId.HasValue
                        ? payment.InvoiceDocumentId.Value
                        : DBNull.Value);

                updateCommand.Parameters.AddWithValue(
                    "$customerId",
                    payment.CustomerId.HasValue
                        ? payment.CustomerId.Value
                        : DBNull.Value);

                updateCommand.Parameters.AddWithValue(
                    "$paymentDate",
                    payment.PaymentDate.ToString(
                        "yyyy-MM-dd"));

                updateCommand.Parameters.AddWithValue(
                    "$amount",
                    payment.Amount);

                updateCommand.Parameters.AddWithValue(
                    "$paymentMethod",
                    payment.PaymentMethod ?? "");

                updateCommand.Parameters.AddWithValue(
                    "$settlementDueDate",
                    payment.SettlementDueDate.HasValue
                        ? payment.SettlementDueDate.Value.ToString(
                            "yyyy-MM-dd")
                        : DBNull.Value);

                updateCommand.Parameters.AddWithValue(
                    "$settlementDate",
                    effectiveSettlementDate.HasValue
                        ? effectiveSettlementDate.Value.ToString(
                            "yyyy-MM-dd")
                        : DBNull.Value);

                updateCommand.Parameters.AddWithValue(
                    "$settlementStatus",
                    payment.SettlementStatus ?? "");

                updateCommand.Parameters.AddWithValue(
                    "$note",
                    payment.Note ?? "");

                updateCommand.Parameters.AddWithValue(
                    "$customerCompanyName",
                    payment.CustomerCompanyName ?? "");

                updateCommand.Parameters.AddWithValue(
                    "$updatedAt",
                    DateTime.Now.ToString(
                        "yyyy-MM-dd HH:mm:ss"));

                updateCommand.Parameters.AddWithValue(
                    "$id",
                    payment.Id);

                updateCommand.ExecuteNonQuery();
            }

            // The payment now belongs to an invoice, so it must not keep a ledger entry of its
            // own.
            if (payment.InvoiceDocumentId.HasValue)
            {
                // An owned ledger entry, left over from when the payment was direct, is deleted
                // unless it is the invoice's own entry. For example, old BookEntryId 30 with the
                // invoice pointing at 12 means entry 30 is deleted.
                if (oldBookEntryId.HasValue)
                {
                    var currentBookEntryId =
                        GetDocumentBookEntryId(
                            connection,
                            transaction,
                            payment.InvoiceDocumentId.Value);

                    // When the invoice has no ledger entry, the currentBookEntryId check is false
                    // at the first test, so the old entry is still deleted.
                    if (!currentBookEntryId.HasValue ||
                        currentBookEntryId.Value !=
                            oldBookEntryId.Value)
                    {
                        DeleteBookEntryInsideTransaction(
                            connection,
                            transaction,
                            oldBookEntryId.Value);
                    }
                }

                // The payment's link is cleared so that it matches SavePayment, where invoice
                // payments keep BookEntryId NULL.
                using (var clearBookEntryCommand =
                    connection.CreateCommand())
                {
                    clearBookEntryCommand.Transaction =
                        transaction;

                    clearBookEntryCommand.CommandText =
                        """
                            UPDATE Payments
                            SET BookEntryId = NULL
                            WHERE Id = $id;
                        """;

                    clearBookEntryCommand.Parameters
                        .AddWithValue(
                            "$id",
                            payment.Id);

                    clearBookEntryCommand
                        .ExecuteNonQuery();
                }

                // The new invoice's ledger entry gets this payment's method and settlement fields,
                // and nothing happens if that invoice has no entry.
                UpdateInvoiceBookEntrySettlement(
                    connection,
                    transaction,
                    payment.InvoiceDocumentId.Value,
                    payment);
            }
            else
            {
                long bookEntryId;

                // The existing entry is edited in place only when the payment was already direct,
                // meaning it had a ledger entry and no invoice. In every other case a new
                // direct-payment entry is created.
                if (oldBookEntryId.HasValue &&
                    !oldInvoiceDocumentId.HasValue)
                {
                    bookEntryId =
                        oldBookEntryId.Value;

                    UpdateDirectPaymentBookEntry(
                        connection,
                        transaction,
                        bookEntryId,
                        payment);
                }
                else
                {
                    // This covers a payment that was tied to an invoice and is now direct. It also
                    // covers a direct payment that had no stored ledger link.
                    bookEntryId =
                        CreateDirectPaymentBookEntry(
                            connection,
                            transaction,
                            payment);
                }

                // The ledger Id, either reused or new, is written back. This keeps
                // Payments.BookEntryId pointing at the entry this payment owns.
                using var updatePaymentCommand =
                    connection.CreateCommand();

                updatePaymentCommand.Transaction =
                    transaction;

                updatePaymentCommand.CommandText =
                    """
                        UPDATE Payments
                        SET BookEntryId = $bookEntryId
                        WHERE Id = $id;
                    """;

                updatePaymentCommand.Parameters
                    .AddWithValue(
                        "$bookEntryId",
                        bookEntryId);

                updatePaymentCommand.Parameters
                    .AddWithValue(
                        "$id",
                        payment.Id);

                updatePaymentCommand
                    .ExecuteNonQuery();
            }

            // The reset of the old invoice, the row update and the ledger changes become visible
            // together, or, through the catch, not at all.
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Works out the settlement date to store. An explicit SettlementDate always wins. If none is
    /// set, a status that equals the literal below exactly, compared ordinally, gives PaymentDate.
    /// Otherwise the result is null.
    /// </summary>
    private static DateTime?
        GetEffectivePaymentSettlementDate(
            PaymentRecord payment)
    {
        if (payment.SettlementDate.HasValue)
        {
            return payment.SettlementDate.Value;
        }

        // The ordinal comparison accepts only an exact match. A null status, extra spaces or a
        // different spelling all fall through to null.
        if (string.Equals(
            payment.SettlementStatus,
            "決済済",
            StringComparison.Ordinal))
        {
            return payment.PaymentDate;
        }

        // Example: no date with any other status returns null, and the callers write that as SQL
        // NULL.
        return null;
    }

    /// <summary>
    /// Reads the ledger link of any document by Id, with no type filter. It returns null both when
    /// the document does not exist and when its BookEntryId is NULL, so callers cannot tell these
    /// cases apart.
    /// </summary>
    private static long? GetDocumentBookEntryId(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long documentId)
    {
        using var command =
            connection.CreateCommand();

        command.Transaction =
            transaction;

        command.CommandText =
            """
                SELECT BookEntryId
                FROM Documents
                WHERE Id = $id
                LIMIT 1;
            """;

        command.Parameters.AddWithValue(
            "$id",
            documentId);

        var value =
            command.ExecuteScalar();

        // ExecuteScalar gives null when no row matched and DBNull for a NULL column, and both are
        // handled the same way.
        if (value == null ||
            value == DBNull.Value)
        {
            return null;
        }

        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Copies a payment's method and settlement fields onto the ledger entry of the given invoice.
    /// It uses the caller's connection and transaction, so the change commits or rolls back with
    /// the caller's other writes.
    /// </summary>
    private static void
        UpdateInvoiceBookEntrySettlement(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long invoiceDocumentId,
            PaymentRecord payment)
    {
        var bookEntryId =
            GetDocumentBookEntryId(
                connection,
                transaction,
                invoiceDocumentId);

        // An invoice with no ledger entry is skipped without an error, so the payment is still
        // saved.
        if (!bookEntryId.HasValue)
        {
            return;
        }

        // The same effective-date rule as the payment row is used, so the ledger entry and the
        // payment store the same settlement date.
        var effectiveSettlementDate =
            GetEffectivePaymentSettlementDate(
                payment);

        using var command =
            connection.CreateCommand();

        command.Transaction =
            transaction;

        // Only these four columns are overwritten. The entry's amounts and other fields stay as
        // the invoice set them, and a later payment on the same invoice overwrites them again.
        command.CommandText =
            """
                UPDATE BookEntries
                SET
                    PaymentMethod = $paymentMethod,
                    SettlementDueDate = $settlementDueDate,
                    SettlementDate = $settlementDate,
                    SettlementStatus = $settlementStatus
                WHERE Id = $id;
            """;

        command.Parameters.AddWithValue(
            "$paymentMethod",
            payment.PaymentMethod ?? "");

        command.Parameters.AddWithValue(
            "$settlementDueDate",
            payment.SettlementDueDate.HasValue
                ? payment.SettlementDueDate.Value.ToString(
                    "yyyy-MM-dd")
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$settlementDate",
            effectiveSettlementDate.HasValue
                ? effectiveSettlementDate.Value.ToString(
                    "yyyy-MM-dd")
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$settlementStatus",
            payment.SettlementStatus ?? "");

        command.Parameters.AddWithValue(
            "$id",
            bookEntryId.Value);

        command.ExecuteNonQuery();
    }
}
