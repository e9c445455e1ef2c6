/*
 * Creates, saves and updates delivery-note records in the SQLite database: each method writes one
 * row in Documents with type 'Delivery' plus its line items in DocumentDetails.
 * CreateDeliveryFromEstimate copies an estimate loaded through LoadEstimate into a new delivery
 * with a generated DEL-year-sequence number. SaveDelivery inserts a caller-built document as
 * given, and UpdateDelivery overwrites an existing delivery's header and replaces all its lines.
 * Every method calls InitializeDatabase first, opens its own connection from ConnectionString, and
 * does its writes in one transaction that is committed at the end or rolled back on any exception.
 */
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace VelviVex;

public static partial class DataService
{
    /// <summary>
    /// Builds a delivery from an existing estimate and returns the new delivery's row id. The
    /// header, customer and issuer fields, totals and lines are copied from the estimate; only the
    /// number, issue date, status, source link and timestamps are set here. The number and all
    /// inserts share one transaction, so a failure at any step leaves neither a header nor partial
    /// lines behind.
    /// </summary>
    public static long CreateDeliveryFromEstimate(
        long estimateDocumentId,
        DateTime issueDate)
    {
        // The estimate is read before the write connection is opened, so everything copied below
        // comes from this one in-memory SalesDocument.
        SalesDocument? estimate = LoadEstimate(estimateDocumentId);

        // A missing estimate stops the conversion here, before the database is initialized or any
        // connection or transaction exists, so nothing needs rolling back.
        if (estimate == null)
        {
            throw new InvalidOperationException(
                "変換元の見積書が見つかりません。");
        }

        // Runs before the connection is opened so the Documents and DocumentDetails tables the
        // statements below use are prepared first.
        InitializeDatabase();

        using SqliteConnection connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using SqliteTransaction transaction =
            connection.BeginTransaction();

        // Everything from numbering to the last detail insert runs inside this try, so any
        // exception reaches the catch that rolls the transaction back.
        try
        {
            // Numbers are grouped by the year of the chosen issue date, not of the current clock,
            // so a delivery dated into another year continues that year's sequence.
            string prefix =
                $"DEL-{issueDate.Year}-";

            string documentNumber;

            // This lookup runs inside the same transaction as the inserts, so the number it
            // derives is used by the insert that follows on the same connection.
            using (SqliteCommand maxCommand =
                connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite throws when a command runs on a connection with an open
                // transaction but is not given that transaction, so every command here sets it.
                maxCommand.Transaction = transaction;

                // Takes the highest existing delivery number for the year by descending text
                // order; the fixed prefix and zero-padded suffix are what make text order follow
                // the numeric sequence.
                maxCommand.CommandText = @"
                        SELECT DocumentNumber
                        FROM Documents
                        WHERE DocumentType = 'Delivery'
                          AND DocumentNumber LIKE $prefix
                        ORDER BY DocumentNumber DESC
                        LIMIT 1;
                    ";

                // The trailing % turns the prefix into a starts-with match, so only numbers of
                // this year's DEL- form are considered.
                maxCommand.Parameters.AddWithValue(
                    "$prefix",
                    prefix + "%");

                object? result =
                    maxCommand.ExecuteScalar();

                // Stays 1 when the year has no deliveries yet or the last number cannot be parsed,
                // so the first delivery of a year ends in 0001.
                int next = 1;

                // ExecuteScalar gives null when no row matched; DBNull is also checked in case the
                // stored DocumentNumber itself is NULL.
                if (result != null &&
                    result != DBNull.Value)
                {
                    string lastNumber =
                        result.ToString() ?? "";

                    // The suffix after the prefix must parse as an integer: with the prefix DEL-Y-
                    // and a last number of DEL-Y-0041, the substring is "0041", sequence is 41 and
                    // next becomes 42.
                    if (lastNumber.StartsWith(prefix) &&
                        int.TryParse(
                            lastNumber.Substring(prefix.Length),
                            out int sequence))
                    {
                        next = sequence + 1;
                    }
                }

                // The "0000" format pads to at least four digits, so 42 becomes "0042" and the new
                // number reads DEL-Y-0042.
                documentNumber =
                    prefix +
                    next.ToString("0000");
            }

            using SqliteCommand command =
                connection.CreateCommand();

            // Like the lookup above, the insert must carry the transaction so it commits or rolls
            // back together with the detail rows.
            command.Transaction = transaction;

            // Two statements run in one command: the INSERT adds the header, and SELECT
            // last_insert_rowid() returns the new row's id on the same connection, which
            // ExecuteScalar picks up as the first value returned. Type and status are fixed
            // literals here, so every converted delivery starts as a 'Saved' Delivery.
            command.CommandText = @"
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
                        'Delivery',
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
                ";

            command.Parameters.AddWithValue(
                "$documentNumber",
                documentNumber);

            // Links the new delivery back to the estimate it came from through SourceDocumentId.
            command.Parameters.AddWithValue(
                "$sourceDocumentId",
                estimate.Id);

            // A customer id is optional; when the estimate has none the column is written as SQL
            // NULL rather than 0.
            command.Parameters.AddWithValue(
                "$customerId",
                estimate.CustomerId.HasValue
                    ? estimate.CustomerId.Value
                    : DBNull.Value);

            // The issue date is the caller's date, not the estimate's, and is stored as yyyy-MM-dd
            // text; the estimate's due date is kept as is below.
            command.Parameters.AddWithValue(
                "$issueDate",
                issueDate.ToString("yyyy-MM-dd"));

            // A missing due date is stored as NULL, while a present one uses the same yyyy-MM-dd
            // text form as the issue date.
            command.Parameters.AddWithValue(
                "$dueDate",
                estimate.DueDate.HasValue
                    ? estimate.DueDate.Value.ToString("yyyy-MM-dd")
                    : DBNull.Value);

            // Null text fields from the estimate are stored as empty strings, so the text columns
            // written here never receive NULL.
            command.Parameters.AddWithValue(
                "$subject",
                estimate.Subject ?? "");

            command.Parameters.AddWithValue(
                "$personInCharge",
                estimate.PersonInCharge ?? "");

            command.Parameters.AddWithValue(
                "$notes",
                estimate.Notes ?? "");

            command.Parameters.AddWithValue(
                "$paymentTerms",
                estimate.PaymentTerms ?? "");

            // Subtotal, tax and total are copied as stored on the estimate and are not
            // recalculated from the detail lines inserted below.
            command.Parameters.AddWithValue(
                "$subtotal",
                estimate.Subtotal);

            command.Parameters.AddWithValue(
                "$taxAmount",
                estimate.TaxAmount);

            command.Parameters.AddWithValue(
                "$totalAmount",
                estimate.TotalAmount);

            // The customer's name, address and contact details are copied onto the delivery
            // itself, so later edits to the customer record do not change this document.
            command.Parameters.AddWithValue(
                "$customerCompanyName",
                estimate.CustomerCompanyName ?? "");

            command.Parameters.AddWithValue(
                "$customerDepartmentName",
                estimate.CustomerDepartmentName ?? "");

            command.Parameters.AddWithValue(
                "$customerContactName",
                estimate.CustomerContactName ?? "");

            command.Parameters.AddWithValue(
                "$customerHonorific",
                estimate.CustomerHonorific ?? "");

            command.Parameters.AddWithValue(
                "$customerPostalCode",
                estimate.CustomerPostalCode ?? "");

            command.Parameters.AddWithValue(
                "$customerAddress",
                estimate.CustomerAddress ?? "");

            command.Parameters.AddWithValue(
                "$customerPhone",
                estimate.CustomerPhone ?? "");

            command.Parameters.AddWithValue(
                "$customerFax",
                estimate.CustomerFax ?? "");

            command.Parameters.AddWithValue(
                "$customerEmail",
                estimate.CustomerEmail ?? "");

            // The issuer details, including invoice registration and bank account fields, are
            // likewise copied from the estimate rather than read from current settings.
            command.Parameters.AddWithValue(
                "$issuerCompanyName",
                estimate.IssuerCompanyName ?? "");

            command.Parameters.AddWithValue(
                "$issuerPostalCode",
                estimate.IssuerPostalCode ?? "");

            command.Parameters.AddWithValue(
                "$issuerAddress",
                estimate.IssuerAddress ?? "");

            command.Parameters.AddWithValue(
                "$issuerPhone",
                estimate.IssuerPhone ?? "");

            command.Parameters.AddWithValue(
                "$issuerFax",
                estimate.IssuerFax ?? "");

            command.Parameters.AddWithValue(
                "$issuerEmail",
                estimate.IssuerEmail ?? "");

            command.Parameters.AddWithValue(
                "$issuerInvoiceRegistrationNumber",
                estimate.IssuerInvoiceRegistrationNumber ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankName",
                estimate.IssuerBankName ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankBranchName",
                estimate.IssuerBankBranchName ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankAccountType",
                estimate.IssuerBankAccountType ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankAccountNumber",
                estimate.IssuerBankAccountNumber ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankAccountHolder",
                estimate.IssuerBankAccountHolder ?? "");

            // One local-time timestamp string is used for both CreatedAt and UpdatedAt, so a
            // freshly created row has the two equal.
            string now =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            command.Parameters.AddWithValue("$createdAt", now);
            command.Parameters.AddWithValue("$updatedAt", now);

            // Executes the header insert and converts the id returned by last_insert_rowid() to
            // long; the detail rows below depend on this id.
            long id =
                Convert.ToInt64(command.ExecuteScalar());

            // Line numbers are assigned afresh from 1 in the order of estimate.Details, not taken
            // from the estimate's own lines.
            int lineNo = 1;

            // An estimate with no details still produces a delivery header with no lines; each
            // detail gets its own command with the same transaction.
            foreach (SalesDocumentDetail detail in estimate.Details)
            {
                using SqliteCommand detailCommand =
                    connection.CreateCommand();

                detailCommand.Transaction = transaction;

                detailCommand.CommandText = @"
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

                // Ties each line to the header inserted above through the id it returned.
                detailCommand.Parameters.AddWithValue(
                    "$documentId",
                    id);

                // Consecutive numbering: with three estimate lines the stored LineNo values are 1,
                // 2 and 3.
                detailCommand.Parameters.AddWithValue(
                    "$lineNo",
                    lineNo);

                // A line without a product reference is stored with ProductId NULL, as for a
                // free-text line.
                detailCommand.Parameters.AddWithValue(
                    "$productId",
                    detail.ProductId.HasValue
                        ? detail.ProductId.Value
                        : DBNull.Value);

                detailCommand.Parameters.AddWithValue(
                    "$description",
                    detail.Description ?? "");

                // Quantity, unit price, tax rate and amount are stored exactly as on the estimate
                // line; no amount is recalculated from quantity and price.
                detailCommand.Parameters.AddWithValue(
                    "$quantity",
                    detail.Quantity);

                detailCommand.Parameters.AddWithValue(
                    "$unit",
                    detail.Unit ?? "");

                detailCommand.Parameters.AddWithValue(
                    "$unitPrice",
                    detail.UnitPrice);

                detailCommand.Parameters.AddWithValue(
                    "$taxRate",
                    detail.TaxRate);

                detailCommand.Parameters.AddWithValue(
                    "$amount",
                    detail.Amount);

                detailCommand.Parameters.AddWithValue(
                    "$note",
                    detail.Note ?? "");

                // Any failure on a single line throws into the catch, which discards the header
                // and every line inserted so far.
                detailCommand.ExecuteNonQuery();

                lineNo++;
            }

            // Only after the header and all lines are inserted does the commit make the new
            // delivery visible.
            transaction.Commit();

            // The returned id is the Documents row id, not the DEL- document number.
            return id;
        }
        catch
        {
            // Undoes the numbering, header and any inserted lines before the exception leaves the
            // method.
            transaction.Rollback();

            // A bare throw passes the original exception and stack trace up to the caller after
            // the rollback.
            throw;
        }
    }

    /// <summary>
    /// Inserts a delivery exactly as the caller built it and returns its new row id. Unlike the
    /// estimate conversion it generates no document number and reads no source document: number,
    /// source link, status and totals all come from the SalesDocument passed in.
    /// </summary>
    public static long SaveDelivery(SalesDocument document)
    {
        // Prepares the database before any connection is opened, as in the other two methods.
        InitializeDatabase();

        using SqliteConnection connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using SqliteTransaction transaction =
            connection.BeginTransaction();

        // Header and lines share one transaction, so a failure on any line discards the header as
        // well.
        try
        {
            using SqliteCommand command =
                connection.CreateCommand();

            command.Transaction = transaction;

            // Same column list as the estimate conversion, except that Status comes from a
            // parameter instead of the fixed 'Saved'; the type is still forced to 'Delivery'
            // whatever the document carries.
            command.CommandText = @"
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
                        'Delivery',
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
                        $status,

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
                ";

            // The document number is stored as supplied, and an empty string when null; no DEL-
            // number is generated on this path.
            command.Parameters.AddWithValue(
                "$documentNumber",
                document.DocumentNumber ?? "");

            // SourceDocumentId is optional here, so a delivery saved without a source estimate
            // gets NULL in that column.
            command.Parameters.AddWithValue(
                "$sourceDocumentId",
                document.SourceDocumentId.HasValue
                    ? document.SourceDocumentId.Value
                    : DBNull.Value);

            command.Parameters.AddWithValue(
                "$customerId",
                document.CustomerId.HasValue
                    ? document.CustomerId.Value
                    : DBNull.Value);

            // IssueDate is a non-nullable value on the document and is always written as
            // yyyy-MM-dd text.
            command.Parameters.AddWithValue(
                "$issueDate",
                document.IssueDate.ToString("yyyy-MM-dd"));

            command.Parameters.AddWithValue(
                "$dueDate",
                document.DueDate.HasValue
                    ? document.DueDate.Value.ToString("yyyy-MM-dd")
                    : DBNull.Value);

            command.Parameters.AddWithValue(
                "$subject",
                document.Subject ?? "");

            command.Parameters.AddWithValue(
                "$personInCharge",
                document.PersonInCharge ?? "");

            command.Parameters.AddWithValue(
                "$notes",
                document.Notes ?? "");

            command.Parameters.AddWithValue(
                "$paymentTerms",
                document.PaymentTerms ?? "");

            command.Parameters.AddWithValue(
                "$subtotal",
                document.Subtotal);

            command.Parameters.AddWithValue(
                "$taxAmount",
                document.TaxAmount);

            command.Parameters.AddWithValue(
                "$totalAmount",
                document.TotalAmount);

            // A null status falls back to "Saved", matching the status the estimate conversion
            // writes.
            command.Parameters.AddWithValue(
                "$status",
                document.Status ?? "Saved");

            command.Parameters.AddWithValue(
                "$customerCompanyName",
                document.CustomerCompanyName ?? "");

            command.Parameters.AddWithValue(
                "$customerDepartmentName",
                document.CustomerDepartmentName ?? "");

            command.Parameters.AddWithValue(
                "$customerContactName",
                document.CustomerContactName ?? "");

            command.Parameters.AddWithValue(
                "$customerHonorific",
                document.CustomerHonorific ?? "");

            command.Parameters.AddWithValue(
                "$customerPostalCode",
                document.CustomerPostalCode ?? "");

            command.Parameters.AddWithValue(
                "$customerAddress",
                document.CustomerAddress ?? "");

            command.Parameters.AddWithValue(
                "$customerPhone",
                document.CustomerPhone ?? "");

            command.Parameters.AddWithValue(
                "$customerFax",
                document.CustomerFax ?? "");

            command.Parameters.AddWithValue(
                "$customerEmail",
                document.CustomerEmail ?? "");

            command.Parameters.AddWithValue(
                "$issuerCompanyName",
                document.IssuerCompanyName ?? "");

            command.Parameters.AddWithValue(
                "$issuerPostalCode",
                document.IssuerPostalCode ?? "");

            command.Parameters.AddWithValue(
                "$issuerAddress",
                document.IssuerAddress ?? "");

            command.Parameters.AddWithValue(
                "$issuerPhone",
                document.IssuerPhone ?? "");

            command.Parameters.AddWithValue(
                "$issuerFax",
                document.IssuerFax ?? "");

            command.Parameters.AddWithValue(
                "$issuerEmail",
                document.IssuerEmail ?? "");

            command.Parameters.AddWithValue(
                "$issuerInvoiceRegistrationNumber",
                document.IssuerInvoiceRegistrationNumber ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankName",
                document.IssuerBankName ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankBranchName",
                document.IssuerBankBranchName ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankAccountType",
                document.IssuerBankAccountType ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankAccountNumber",
                document.IssuerBankAccountNumber ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankAccountHolder",
                document.IssuerBankAccountHolder ?? "");

            // CreatedAt and UpdatedAt share one local timestamp, so both columns match on a new
            // row.
            string now =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            command.Parameters.AddWithValue("$createdAt", now);
            command.Parameters.AddWithValue("$updatedAt", now);

            // The id from last_insert_rowid() becomes both the return value and the DocumentId of
            // every line below.
            long id =
                Convert.ToInt64(command.ExecuteScalar());

            // Line numbers restart at 1 and follow the order of document.Details, whatever line
            // numbers the details may carry.
            int lineNo = 1;

            // An empty Details collection still saves the header, just with no lines.
            foreach (SalesDocumentDetail detail in document.Details)
            {
                using SqliteCommand detailCommand =
                    connection.CreateCommand();

                detailCommand.Transaction = transaction;

                detailCommand.CommandText = @"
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

                // Uses the id just generated, not document.Id, which the caller's object may not
                // have set yet.
                detailCommand.Parameters.AddWithValue(
                    "$documentId",
                    id);

                detailCommand.Parameters.AddWithValue(
                    "$lineNo",
                    lineNo);

                detailCommand.Parameters.AddWithValue(
                    "$productId",
                    detail.ProductId.HasValue
                        ? detail.ProductId.Value
                        : DBNull.Value);

                detailCommand.Parameters.AddWithValue(
                    "$description",
                    detail.Description ?? "");

                detailCommand.Parameters.AddWithValue(
                    "$quantity",
                    detail.Quantity);

                detailCommand.Parameters.AddWithValue(
                    "$unit",
                    detail.Unit ?? "");

                detailCommand.Parameters.AddWithValue(
                    "$unitPrice",
                    detail.UnitPrice);

                detailCommand.Parameters.AddWithValue(
                    "$taxRate",
                    detail.TaxRate);

                detailCommand.Parameters.AddWithValue(
                    "$amount",
                    detail.Amount);

                detailCommand.Parameters.AddWithValue(
                    "$note",
                    detail.Note ?? "");

                detailCommand.ExecuteNonQuery();

                lineNo++;
            }

            // Commit happens only after every line is inserted, so callers never see a header
            // without its lines.
            transaction.Commit();

            return id;
        }
        catch
        {
            // Discards the header and any lines inserted before the failure.
            transaction.Rollback();

            // The original exception reaches the caller unchanged once the rollback is done.
            throw;
        }
    }

    /// <summary>
    /// Overwrites an existing delivery identified by document.Id and replaces all of its lines. The
    /// header is updated first; if no delivery row matched, the method throws before touching any
    /// lines, and the whole change is rolled back on any failure.
    /// </summary>
    public static void UpdateDelivery(SalesDocument document)
    {
        // Prepares the database before opening the connection used for the update.
        InitializeDatabase();

        using SqliteConnection connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using SqliteTransaction transaction =
            connection.BeginTransaction();

        // The header update, the line delete and the line reinsert must all succeed for the commit
        // to run; any exception leads to the rollback in the catch.
        try
        {
            using SqliteCommand command =
                connection.CreateCommand();

            command.Transaction = transaction;

            // DocumentNumber, SourceDocumentId and CreatedAt are not in the SET list, so an update
            // leaves them as first saved. The DocumentType condition means an id that belongs to
            // another kind of document matches no row.
            command.CommandText = @"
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
                      AND DocumentType = 'Delivery';
                ";

            // As on insert, a missing customer id is written as NULL.
            command.Parameters.AddWithValue(
                "$customerId",
                document.CustomerId.HasValue
                    ? document.CustomerId.Value
                    : DBNull.Value);

            command.Parameters.AddWithValue(
                "$issueDate",
                document.IssueDate.ToString("yyyy-MM-dd"));

            // A cleared due date on the document sets the stored DueDate back to NULL.
            command.Parameters.AddWithValue(
                "$dueDate",
                document.DueDate.HasValue
                    ? document.DueDate.Value.ToString("yyyy-MM-dd")
                    : DBNull.Value);

            // Null text fields overwrite the stored value with an empty string, so clearing a
            // field on the document clears it in the row.
            command.Parameters.AddWithValue(
                "$subject",
                document.Subject ?? "");

            command.Parameters.AddWithValue(
                "$personInCharge",
                document.PersonInCharge ?? "");

            command.Parameters.AddWithValue(
                "$notes",
                document.Notes ?? "");

            command.Parameters.AddWithValue(
                "$paymentTerms",
                document.PaymentTerms ?? "");

            // Totals are written as the document holds them; nothing here checks them against the
            // lines inserted below.
            command.Parameters.AddWithValue(
                "$subtotal",
                document.Subtotal);

            command.Parameters.AddWithValue(
                "$taxAmount",
                document.TaxAmount);

            command.Parameters.AddWithValue(
                "$totalAmount",
                document.TotalAmount);

            // A null status is saved as "Saved", which can replace an earlier different status.
            command.Parameters.AddWithValue(
                "$status",
                document.Status ?? "Saved");

            // The customer and issuer snapshots are fully replaced by the values on the document.
            command.Parameters.AddWithValue(
                "$customerCompanyName",
                document.CustomerCompanyName ?? "");

            command.Parameters.AddWithValue(
                "$customerDepartmentName",
                document.CustomerDepartmentName ?? "");

            command.Parameters.AddWithValue(
                "$customerContactName",
                document.CustomerContactName ?? "");

            command.Parameters.AddWithValue(
                "$customerHonorific",
                document.CustomerHonorific ?? "");

            command.Parameters.AddWithValue(
                "$customerPostalCode",
                document.CustomerPostalCode ?? "");

            command.Parameters.AddWithValue(
                "$customerAddress",
                document.CustomerAddress ?? "");

            command.Parameters.AddWithValue(
                "$customerPhone",
                document.CustomerPhone ?? "");

            command.Parameters.AddWithValue(
                "$customerFax",
                document.CustomerFax ?? "");

            command.Parameters.AddWithValue(
                "$customerEmail",
                document.CustomerEmail ?? "");

            command.Parameters.AddWithValue(
                "$issuerCompanyName",
                document.IssuerCompanyName ?? "");

            command.Parameters.AddWithValue(
                "$issuerPostalCode",
                document.IssuerPostalCode ?? "");

            command.Parameters.AddWithValue(
                "$issuerAddress",
                document.IssuerAddress ?? "");

            command.Parameters.AddWithValue(
                "$issuerPhone",
                document.IssuerPhone ?? "");

            command.Parameters.AddWithValue(
                "$issuerFax",
                document.IssuerFax ?? "");

            command.Parameters.AddWithValue(
                "$issuerEmail",
                document.IssuerEmail ?? "");

            command.Parameters.AddWithValue(
                "$issuerInvoiceRegistrationNumber",
                document.IssuerInvoiceRegistrationNumber ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankName",
                document.IssuerBankName ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankBranchName",
                document.IssuerBankBranchName ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankAccountType",
                document.IssuerBankAccountType ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankAccountNumber",
                document.IssuerBankAccountNumber ?? "");

            command.Parameters.AddWithValue(
                "$issuerBankAccountHolder",
                document.IssuerBankAccountHolder ?? "");

            // Only UpdatedAt is refreshed; CreatedAt keeps its original value.
            command.Parameters.AddWithValue(
                "$updatedAt",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // The row id selects the delivery; both Id and type must match for the update to
            // count.
            command.Parameters.AddWithValue(
                "$id",
                document.Id);

            // ExecuteNonQuery returns the number of rows changed, which is 1 for a matching
            // delivery and 0 otherwise.
            int updated =
                command.ExecuteNonQuery();

            // Zero rows means the id does not exist or is not a delivery; throwing here reaches
            // the catch and rolls back, so the lines of a non-matching id are never deleted below.
            if (updated == 0)
            {
                throw new InvalidOperationException(
                    "更新対象の納品書が見つかりません。");
            }

            using SqliteCommand deleteCommand =
                connection.CreateCommand();

            deleteCommand.Transaction = transaction;

            // All existing lines are removed and rebuilt from document.Details, so lines dropped
            // from the document disappear and the rest are stored again in their new order.
            deleteCommand.CommandText = @"
                    DELETE FROM DocumentDetails
                    WHERE DocumentId = $documentId;
                ";

            deleteCommand.Parameters.AddWithValue(
                "$documentId",
                document.Id);

            // Because the delete and the inserts share the transaction, a failure while
            // reinserting restores the old lines on rollback.
            deleteCommand.ExecuteNonQuery();

            // Numbering restarts at 1 for the rebuilt lines, so after removing the second of three
            // lines the remaining two are stored as 1 and 2.
            int lineNo = 1;

            foreach (SalesDocumentDetail detail in document.Details)
            {
                using SqliteCommand detailCommand =
                    connection.CreateCommand();

                detailCommand.Transaction = transaction;

                detailCommand.CommandText = @"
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

                // Lines are attached to the existing header id from the document, since no new
                // header row is created on update.
                detailCommand.Parameters.AddWithValue(
                    "$documentId",
                    document.Id);

                detailCommand.Parameters.AddWithValue(
                    "$lineNo",
                    lineNo);

                // A line without a product is stored with ProductId NULL.
                detailCommand.Parameters.AddWithValue(
                    "$productId",
                    detail.ProductId.HasValue
                        ? detail.ProductId.Value
                        : DBNull.Value);

                detailCommand.Parameters.AddWithValue(
                    "$description",
                    detail.Description ?? "");

                // Quantity, price, tax rate and amount are stored as given, without recalculation.
                detailCommand.Parameters.AddWithValue(
                    "$quantity",
                    detail.Quantity);

                detailCommand.Parameters.AddWithValue(
                    "$unit",
                    detail.Unit ?? "");

                detailCommand.Parameters.AddWithValue(
                    "$unitPrice",
                    detail.UnitPrice);

                detailCommand.Parameters.AddWithValue(
                    "$taxRate",
                    detail.TaxRate);

                detailCommand.Parameters.AddWithValue(
                    "$amount",
                    detail.Amount);

                detailCommand.Parameters.AddWithValue(
                    "$note",
                    detail.Note ?? "");

                // A failing line insert throws into the catch, which undoes the header update and
                // the delete as well.
                detailCommand.ExecuteNonQuery();

                lineNo++;
            }

            // The header change, the deletion and the new lines become visible together at this
            // commit.
            transaction.Commit();
        }
        catch
        {
            // Restores the header and the previous lines after any failure, including the
            // not-found case above.
            transaction.Rollback();

            // The original exception, such as the not-found InvalidOperationException, is passed
            // on to the caller unchanged.
            throw;
        }
    }
}
