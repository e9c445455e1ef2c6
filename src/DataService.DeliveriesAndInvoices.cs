/*
 * Reads, lists and deletes delivery documents, and numbers and saves invoice documents. Both kinds
 * of document share the Documents table, told apart by its DocumentType column, and their lines
 * live in DocumentDetails keyed by DocumentId. Every public method calls InitializeDatabase first,
 * then opens its own SqliteConnection from ConnectionString and disposes it before returning, so
 * no connection or reader is shared between calls. DeleteDelivery and SaveInvoice each run in one
 * transaction that is committed only after every statement succeeds, and is rolled back and
 * rethrown on any exception. GetNextInvoiceNumber only computes a number; it counts as taken only
 * once SaveInvoice inserts a row carrying it.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace VelviVex
{
    public static partial class DataService
    {
        /// <summary>
        /// Returns the full delivery: header fields, customer and issuer snapshot fields, and its
        /// lines. It returns null when no row with this id has DocumentType 'Delivery', so an id
        /// that belongs to an invoice also gives null. Callers must check for null even though the
        /// return type is non-nullable.
        /// </summary>
        public static SalesDocument LoadDelivery(long documentId)
        {
            InitializeDatabase();

            using SqliteConnection connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            // Assigned inside the block below; it is left unassigned only on the early-return
            // path.
            SalesDocument document = null!;

            // The header command and its reader live in this block so that the reader is disposed
            // before the detail query runs on the same connection.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                """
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
                      AND DocumentType = 'Delivery'
                    LIMIT 1;
                """;

                command.Parameters.AddWithValue("$id", documentId);

                using SqliteDataReader reader =
                    command.ExecuteReader();

                // No matching delivery, so return before any detail query runs.
                if (!reader.Read())
                    return null!;

                // Column ordinals must match the SELECT list order above; adding or moving a
                // column means renumbering every index after it. IssueDate is read as non-null
                // text and parsed, so a NULL or unparsable IssueDate throws here. DueDate,
                // SourceDocumentId and CustomerId map NULL to null.
                document = new SalesDocument
                {
                    Id = reader.GetInt64(0),
                    DocumentNumber = GetString(reader, 1),
                    SourceDocumentId = reader.IsDBNull(2)
                        ? null
                        : reader.GetInt64(2),
                    CustomerId = reader.IsDBNull(3)
                        ? null
                        : reader.GetInt64(3),

                    IssueDate = DateTime.Parse(reader.GetString(4)),
                    DueDate = reader.IsDBNull(5)
                        ? null
                        : DateTime.Parse(reader.GetString(5)),

                    Subject = GetString(reader, 6),
                    PersonInCharge = GetString(reader, 7),
                    Notes = GetString(reader, 8),
                    PaymentTerms = GetString(reader, 9),

                    Subtotal = reader.GetDecimal(10),
                    TaxAmount = reader.GetDecimal(11),
                    TotalAmount = reader.GetDecimal(12),

                    Status = GetString(reader, 13),

                    CustomerCompanyName = GetString(reader, 14),
                    CustomerDepartmentName = GetString(reader, 15),
                    CustomerContactName = GetString(reader, 16),
                    CustomerHonorific = GetString(reader, 17),
                    CustomerPostalCode = GetString(reader, 18),
                    CustomerAddress = GetString(reader, 19),
                    CustomerPhone = GetString(reader, 20),
                    CustomerFax = GetString(reader, 21),
                    CustomerEmail = GetString(reader, 22),

                    IssuerCompanyName = GetString(reader, 23),
                    IssuerPostalCode = GetString(reader, 24),
                    IssuerAddress = GetString(reader, 25),
                    IssuerPhone = GetString(reader, 26),
                    IssuerFax = GetString(reader, 27),
                    IssuerEmail = GetString(reader, 28),
                    IssuerInvoiceRegistrationNumber = GetString(reader, 29),
                    IssuerBankName = GetString(reader, 30),
                    IssuerBankBranchName = GetString(reader, 31),
                    IssuerBankAccountType = GetString(reader, 32),
                    IssuerBankAccountNumber = GetString(reader, 33),
                    IssuerBankAccountHolder = GetString(reader, 34)
                };
            }

            using SqliteCommand detailCommand =
                connection.CreateCommand();

            // Lines come back in LineNo order, the numbering SaveInvoice assigns from 1; Id breaks
            // ties when two lines share a LineNo.
            detailCommand.CommandText =
            """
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
            """;

            detailCommand.Parameters.AddWithValue(
                "$documentId",
                documentId);

            using SqliteDataReader detailReader =
                detailCommand.ExecuteReader();

            while (detailReader.Read())
            {
                // Adds each line to the Details collection of the document built above. ProductId
                // keeps NULL as null, text columns go through GetString, and quantity, price, rate
                // and amount are read with GetDecimal.
                document.Details.Add(
                    new SalesDocumentDetail
                    {
                        Id = detailReader.GetInt64(0),
                        ProductId = detailReader.IsDBNull(1)
                            ? null
                            : detailReader.GetInt64(1),

                        Description = GetString(detailReader, 2),
                        Quantity = detailReader.GetDecimal(3),
                        Unit = GetString(detailReader, 4),
                        UnitPrice = detailReader.GetDecimal(5),
                        TaxRate = detailReader.GetDecimal(6),
                        Amount = detailReader.GetDecimal(7),
                        Note = GetString(detailReader, 8)
                    });
            }

            return document;
        }
        /// <summary>
        /// Returns summary rows for every delivery, newest issue date first and, within one date,
        /// highest Id first. An empty table gives an empty list, never null. Only the columns
        /// selected here are filled: lines are not loaded, and DueDate, SourceDocumentId and most
        /// customer and issuer fields keep the SalesDocument defaults. Use LoadDelivery to get a
        /// complete document.
        /// </summary>
        public static List<SalesDocument> LoadDeliveries()
        {
            InitializeDatabase();

            var documents = new List<SalesDocument>();

            using SqliteConnection connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            using SqliteCommand command =
                connection.CreateCommand();

            // When IssueDate holds yyyy-MM-dd text, the form SaveInvoice writes, ordering the text
            // descending is the same as ordering the dates newest first.
            command.CommandText =
            """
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
                WHERE DocumentType = 'Delivery'
                ORDER BY IssueDate DESC, Id DESC;
            """;

            using SqliteDataReader reader =
                command.ExecuteReader();

            // Ordinals follow this shorter SELECT and differ from those in LoadDelivery; for
            // example, IssueDate is ordinal 3 here and 4 there.
            while (reader.Read())
            {
                documents.Add(
                    new SalesDocument
                    {
                        Id = reader.GetInt64(0),
                        DocumentNumber = GetString(reader, 1),
                        CustomerId = reader.IsDBNull(2)
                            ? null
                            : reader.GetInt64(2),

                        IssueDate = DateTime.Parse(reader.GetString(3)),
                        Subject = GetString(reader, 4),
                        PersonInCharge = GetString(reader, 5),
                        Notes = GetString(reader, 6),
                        PaymentTerms = GetString(reader, 7),

                        Subtotal = reader.GetDecimal(8),
                        TaxAmount = reader.GetDecimal(9),
                        TotalAmount = reader.GetDecimal(10),

                        Status = GetString(reader, 11),
                        CustomerCompanyName = GetString(reader, 12)
                    });
            }

            return documents;
        }

        /// <summary>
        /// Removes a delivery and all its lines as one unit. If no delivery row with this id
        /// exists, it throws InvalidOperationException and nothing is deleted.
        /// </summary>
        public static void DeleteDelivery(long documentId)
        {
            InitializeDatabase();

            using SqliteConnection connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            using SqliteTransaction transaction =
                connection.BeginTransaction();

            try
            {
                using (SqliteCommand detailCommand =
                    connection.CreateCommand())
                {
                    // Each command is given the transaction explicitly, because
                    // Microsoft.Data.Sqlite refuses to execute a command on a connection with a
                    // pending transaction unless its Transaction is set.
                    detailCommand.Transaction = transaction;

                    // Lines are deleted first, matched only by DocumentId. If the header delete
                    // below finds no delivery, the exception rolls this delete back too, so lines
                    // of a missing or non-delivery document stay in place.
                    detailCommand.CommandText =
                    """
                        DELETE FROM DocumentDetails
                        WHERE DocumentId = $documentId;
                    """;

                    detailCommand.Parameters.AddWithValue(
                        "$documentId",
                        documentId);

                    detailCommand.ExecuteNonQuery();
                }

                using (SqliteCommand documentCommand =
                    connection.CreateCommand())
                {
                    documentCommand.Transaction = transaction;

                    documentCommand.CommandText =
                    """
                        DELETE FROM Documents
                        WHERE Id = $id
                          AND DocumentType = 'Delivery';
                    """;

                    documentCommand.Parameters.AddWithValue(
                        "$id",
                        documentId);

                    // Zero affected rows means the id is absent or belongs to a document of
                    // another type. Throwing here is what triggers the rollback of the line
                    // delete.
                    int affectedRows =
                        documentCommand.ExecuteNonQuery();

                    if (affectedRows == 0)
                    {
                        throw new InvalidOperationException(
                            "削除対象の納品書が見つかりません。");
                    }
                }

                // Reached only when both deletes succeeded and the delivery row was found.
                transaction.Commit();
            }
            catch
            {
                // Any failure, including the not-found exception, undoes both deletes, and the
                // original exception is rethrown unchanged.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Adds a column to a table only when no column of that name exists yet, so it can run
        /// repeatedly against the same database. Names are compared case-insensitively, matching
        /// how SQLite treats identifiers. The table name, column name and type are written into the
        /// SQL text as given, because identifiers cannot be bound as parameters, so callers must
        /// pass text that is valid SQL as it stands.
        /// </summary>
        private static void EnsureColumnExists(
            SqliteConnection connection,
            string tableName,
            string columnName,
            string columnType)
        {
            using SqliteCommand pragmaCommand =
                connection.CreateCommand();

            pragmaCommand.CommandText =
                $"PRAGMA table_info({tableName});";

            using SqliteDataReader reader =
                pragmaCommand.ExecuteReader();

            bool exists = false;

            while (reader.Read())
            {
                string currentName =
                    reader.GetString(1);

                if (string.Equals(
                    currentName,
                    columnName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Stop at the first match; the column is already there.
                    exists = true;
                    break;
                }
            }

            reader.Close();

            // Column already present, so leave the schema unchanged.
            if (exists)
                return;

            using SqliteCommand alterCommand =
                connection.CreateCommand();

            // columnType is appended verbatim after the name; for table T, column C and type TEXT
            // the statement is ALTER TABLE T ADD COLUMN C TEXT;.
            alterCommand.CommandText =
                $@"ALTER TABLE {tableName} " +
                $@"ADD COLUMN {columnName} {columnType};";

            alterCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads a text column and returns an empty string for NULL, so callers here never see null
        /// text. As a result, NULL and an empty string read back the same.
        /// </summary>
        private static string GetString(
            SqliteDataReader reader,
            int index)
        {
            return reader.IsDBNull(index)
                ? ""
                : reader.GetString(index);
        }
        /// <summary>
        /// Computes the next invoice number for the year of issueDate, in the form INV-year-NNNN,
        /// without storing it. For a year Y the prefix is INV-Y-. If the highest existing number is
        /// INV-Y-0042, the suffix 0042 parses to 42 and the result is INV-Y-0043. With no invoice
        /// for that year the result is INV-Y-0001. Two calls made before a save return the same
        /// value.
        /// </summary>
        public static string GetNextInvoiceNumber(DateTime issueDate)
        {
            InitializeDatabase();

            string prefix = $"INV-{issueDate.Year}-";

            using SqliteConnection connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            using SqliteCommand command =
                connection.CreateCommand();

            // Only the single highest number under the prefix is fetched. The ordering is by text,
            // which agrees with numeric order while every suffix has the same zero-padded width.
            command.CommandText =
                """
                SELECT DocumentNumber
                FROM Documents
                WHERE DocumentType = 'Invoice'
                  AND DocumentNumber LIKE $prefix
                ORDER BY DocumentNumber DESC
                LIMIT 1;
            """;

            // The trailing % makes LIKE match any document number that begins with the prefix.
            command.Parameters.AddWithValue(
                "$prefix",
                prefix + "%");

            object? result =
                command.ExecuteScalar();

            int nextNumber = 1;

            // ExecuteScalar gives null when no row matches and DBNull when the stored
            // DocumentNumber is NULL; both leave nextNumber at 1.
            if (result != null && result != DBNull.Value)
            {
                string latestNumber =
                    result.ToString() ?? "";

                // StartsWith guards the Substring call. If the suffix is not a plain integer, for
                // example INV-Y-0042A, TryParse fails and nextNumber stays 1.
                if (latestNumber.StartsWith(prefix) &&
                    int.TryParse(
                        latestNumber.Substring(prefix.Length),
                        out int currentNumber))
                {
                    nextNumber = currentNumber + 1;
                }
            }

            // The format 0000 pads to at least four digits: 43 becomes 0043, while 12345 stays
            // 12345.
            return prefix + nextNumber.ToString("0000");
        }

        /// <summary>
        /// Inserts a new invoice header and its lines, then calls CreateOrUpdateInvoiceBookEntry,
        /// all in one transaction, and returns the new Documents row id. The document's own Id is
        /// not read, so every call inserts a new row. Any exception rolls back every insert and is
        /// rethrown.
        /// </summary>
        public static long SaveInvoice(SalesDocument document)
        {
            InitializeDatabase();

            using SqliteConnection connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            using SqliteTransaction transaction =
                connection.BeginTransaction();

            try
            {
                using (SqliteCommand command =
                    connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    // The INSERT and SELECT last_insert_rowid() run as one command on this
                    // connection, so ExecuteScalar below returns the id this insert generated.
                    // DocumentType is fixed to 'Invoice' in the SQL rather than taken from the
                    // document.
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
                    """;

                    // Null text fields are stored as empty strings, which GetString also returns
                    // for NULL on the read side.
                    command.Parameters.AddWithValue(
                        "$documentNumber",
                        document.DocumentNumber ?? "");
                    // A missing id is sent as DBNull.Value so the column stores NULL; LoadDelivery
                    // maps that back to null.
                    command.Parameters.AddWithValue(
    "$sourceDocumentId",
     document.SourceDocumentId == null
      ? DBNull.Value
      : document.SourceDocumentId);

                    command.Parameters.AddWithValue(
                        "$customerId",
                        document.CustomerId == null
                            ? DBNull.Value
                            : document.CustomerId.Value);

                    // Dates are written as yyyy-MM-dd text, the form LoadDelivery and
                    // LoadDeliveries parse back with DateTime.Parse; any time of day is dropped.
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

                    // A null Status is stored as Saved.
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

                    // One local-time timestamp fills both CreatedAt and UpdatedAt, so a new row
                    // starts with the two equal.
                    string savedAt =
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    command.Parameters.AddWithValue(
                        "$createdAt",
                        savedAt);

                    command.Parameters.AddWithValue(
                        "$updatedAt",
                        savedAt);

                    // The scalar is the last_insert_rowid value. It becomes the DocumentId of
                    // every line and is passed to the invoice book step.
                    long documentId =
                        Convert.ToInt64(command.ExecuteScalar());

                    // LineNo runs 1, 2, 3 and so on in the order Details enumerates, which is the
                    // order lines come back when read with ORDER BY LineNo.
                    int lineNo = 1;

                    foreach (SalesDocumentDetail detail in
                        document.Details)
                    {
                        using SqliteCommand detailCommand =
                            connection.CreateCommand();

                        // Each line uses a new command enlisted in the same transaction. With an
                        // empty Details list no line is inserted and the header is still saved.
                        detailCommand.Transaction = transaction;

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

                        detailCommand.Parameters.AddWithValue(
                            "$documentId",
                            documentId);

                        detailCommand.Parameters.AddWithValue(
                            "$lineNo",
                            lineNo);

                        detailCommand.Parameters.AddWithValue(
                            "$productId",
                            detail.ProductId == null
                                ? DBNull.Value
                                : detail.ProductId.Value);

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

                    // Runs on the same connection and transaction, so a failure there also
                    // discards the header and lines inserted above.
                    CreateOrUpdateInvoiceBookEntry(
                        connection,
                        transaction,
                        documentId,
                        document);

                    // Committed only after the header, every line and the invoice book step have
                    // succeeded.
                    transaction.Commit();

                    return documentId;
                }
            }
            catch
            {
                // Undoes every insert made by this call and rethrows the original exception.
                transaction.Rollback();
                throw;
            }
        }
    }
}
