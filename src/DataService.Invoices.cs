/*
 * Saves and loads invoice rows of the Documents table, together with their line items in
 * DocumentDetails and a linked ledger entry in BookEntries with a per-tax-rate breakdown in
 * BookEntryTaxDetails. UpdateInvoice rewrites the header and replaces all line items inside one
 * transaction. It then calls CreateOrUpdateInvoiceBookEntry, which finds or creates the ledger
 * entry, fills it through AddInvoiceBookEntryParameters and BuildInvoiceBookEntryNote, and
 * rebuilds its tax rows through SaveInvoiceBookEntryTaxDetails. Every helper takes the caller's
 * connection and transaction, so a failure at any step undoes the whole save. LoadInvoice reads
 * one invoice with its details, and LoadInvoices reads a lighter header-only list.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Data.Sqlite;

namespace VelviVex
{
    public static partial class DataService
    {
        /// <summary>
        /// Overwrites an existing invoice and everything derived from it. The steps are: update the
        /// header row, delete and reinsert the line items, then sync the ledger entry. It never
        /// inserts a new invoice; a document whose Id has no invoice row makes it throw, and
        /// nothing is kept.
        /// </summary>
        public static void UpdateInvoice(SalesDocument document)
        {
            // Runs before a connection is opened, the same way LoadInvoice and LoadInvoices begin.
            InitializeDatabase();

            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();

                // All statements below share this transaction, so the header, details and ledger
                // rows are committed together or not at all.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;

                            // The DocumentType filter means an Id that belongs to a non-invoice
                            // document matches no row, and that is treated the same as a missing
                            // Id.
                            command.CommandText =
                            @"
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
                      AND DocumentType = 'Invoice';
                ";

                            // A null CustomerId is stored as SQL NULL, not 0, so the invoice keeps
                            // no customer link while the customer snapshot columns below still
                            // hold text.
                            command.Parameters.AddWithValue(
                                "$customerId",
                                document.CustomerId.HasValue
                                    ? document.CustomerId.Value
                                    : System.DBNull.Value
                            );

                            // Dates are written as yyyy-MM-dd text. LoadInvoice parses this text
                            // back with DateTime.Parse, and LoadInvoices relies on it to sort by
                            // IssueDate.
                            command.Parameters.AddWithValue(
                                "$issueDate",
                                document.IssueDate.ToString("yyyy-MM-dd")
                            );

                            // A missing due date becomes NULL rather than an empty string,
                            // matching the IsDBNull check in LoadInvoice.
                            command.Parameters.AddWithValue(
                                "$dueDate",
                                document.DueDate.HasValue
                                    ? document.DueDate.Value.ToString("yyyy-MM-dd")
                                    : System.DBNull.Value
                            );

                            // Null text fields are stored as empty strings throughout the header,
                            // so these columns receive "" instead of NULL for absent values.
                            command.Parameters.AddWithValue(
                                "$subject",
                                document.Subject ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$personInCharge",
                                document.PersonInCharge ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$notes",
                                document.Notes ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$paymentTerms",
                                document.PaymentTerms ?? ""
                            );

                            // The three money fields are written exactly as given; this method
                            // does not recompute them from the details.
                            command.Parameters.AddWithValue(
                                "$subtotal",
                                document.Subtotal
                            );

                            command.Parameters.AddWithValue(
                                "$taxAmount",
                                document.TaxAmount
                            );

                            command.Parameters.AddWithValue(
                                "$totalAmount",
                                document.TotalAmount
                            );

                            // A null Status is saved as "Saved" instead of an empty string.
                            command.Parameters.AddWithValue(
                                "$status",
                                document.Status ?? "Saved"
                            );

                            command.Parameters.AddWithValue(
                                "$customerCompanyName",
                                document.CustomerCompanyName ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$customerDepartmentName",
                                document.CustomerDepartmentName ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$customerContactName",
                                document.CustomerContactName ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$customerHonorific",
                                document.CustomerHonorific ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$customerPostalCode",
                                document.CustomerPostalCode ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$customerAddress",
                                document.CustomerAddress ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$customerPhone",
                                document.CustomerPhone ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$customerFax",
                                document.CustomerFax ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$customerEmail",
                                document.CustomerEmail ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerCompanyName",
                                document.IssuerCompanyName ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerPostalCode",
                                document.IssuerPostalCode ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerAddress",
                                document.IssuerAddress ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerPhone",
                                document.IssuerPhone ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerFax",
                                document.IssuerFax ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerEmail",
                                document.IssuerEmail ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerInvoiceRegistrationNumber",
                                document.IssuerInvoiceRegistrationNumber ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerBankName",
                                document.IssuerBankName ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerBankBranchName",
                                document.IssuerBankBranchName ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerBankAccountType",
                                document.IssuerBankAccountType ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerBankAccountNumber",
                                document.IssuerBankAccountNumber ?? ""
                            );

                            command.Parameters.AddWithValue(
                                "$issuerBankAccountHolder",
                                document.IssuerBankAccountHolder ?? ""
                            );

                            // The timestamp uses local time, not UTC, formatted with seconds
                            // precision.
                            command.Parameters.AddWithValue(
                                "$updatedAt",
                                System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                            );

                            command.Parameters.AddWithValue("$id", document.Id);

                            // ExecuteNonQuery returns the number of rows the UPDATE matched, which
                            // is 0 when the Id is absent or is not an invoice.
                            var affectedRows = command.ExecuteNonQuery();

                            if (affectedRows == 0)
                            {
                                // Throwing here jumps to the catch block, so the transaction is
                                // rolled back before any detail row is touched.
                                throw new System.InvalidOperationException(
                                    "更新対象の請求書が見つかりません。"
                                );
                            }
                        }

                        // Every existing line item of the document is removed first, so the
                        // details end up exactly matching document.Details, including removals.
                        using (var deleteCommand = connection.CreateCommand())
                        {
                            deleteCommand.Transaction = transaction;

                            deleteCommand.CommandText =
                            @"
                    DELETE FROM DocumentDetails
                    WHERE DocumentId = $documentId;
                ";

                            deleteCommand.Parameters.AddWithValue(
                                "$documentId",
                                document.Id
                            );

                            // If the document had no details, this deletes nothing and does not
                            // fail.
                            deleteCommand.ExecuteNonQuery();
                        }

                        // Line numbers are reassigned from 1 in list order on every save. Any
                        // LineNo the details carried before is not reused.
                        var lineNo = 1;

                        // An empty Details list leaves the document with no detail rows. The
                        // ledger step still runs and sees zero tax groups.
                        foreach (var detail in document.Details)
                        {
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;

                                // The detail's own Id is not part of the insert, so the reinserted
                                // rows do not keep the Ids they were loaded with.
                                command.CommandText =
                                @"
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

                                command.Parameters.AddWithValue(
                                    "$documentId",
                                    document.Id
                                );

                                command.Parameters.AddWithValue(
                                    "$lineNo",
                                    lineNo
                                );

                                // As with the header, a missing ProductId is stored as NULL so
                                // free-text lines have no product link.
                                command.Parameters.AddWithValue(
                                    "$productId",
                                    detail.ProductId.HasValue
                                        ? detail.ProductId.Value
                                        : System.DBNull.Value
                                );

                                command.Parameters.AddWithValue(
                                    "$description",
                                    detail.Description ?? ""
                                );

                                command.Parameters.AddWithValue(
                                    "$quantity",
                                    detail.Quantity
                                );

                                command.Parameters.AddWithValue(
                                    "$unit",
                                    detail.Unit ?? ""
                                );

                                command.Parameters.AddWithValue(
                                    "$unitPrice",
                                    detail.UnitPrice
                                );

                                command.Parameters.AddWithValue(
                                    "$taxRate",
                                    detail.TaxRate
                                );

                                // Amount is stored as given. SaveInvoiceBookEntryTaxDetails later
                                // sums this stored-from-memory value per tax rate, not a product
                                // of Quantity and UnitPrice.
                                command.Parameters.AddWithValue(
                                    "$amount",
                                    detail.Amount
                                );

                                command.Parameters.AddWithValue(
                                    "$note",
                                    detail.Note ?? ""
                                );

                                command.ExecuteNonQuery();

                                // The counter advances only after a successful insert; a failing
                                // insert throws out of the loop and into the rollback.
                                lineNo++;
                            }
                        }

                        // Runs on the same connection and transaction, after the details are
                        // rewritten. The book entry is derived from the in-memory document, not
                        // reread from the tables.
                        CreateOrUpdateInvoiceBookEntry(
                            connection,
                            transaction,
                            document.Id,
                            document
                        );

                        // Commit happens only once the header, details and book entry have all
                        // been written without an exception.
                        transaction.Commit();
                    }
                    catch
                    {
                        // Any exception, including the not-found InvalidOperationException, undoes
                        // all work done so far; rethrowing with a bare throw keeps the original
                        // stack trace for the caller.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps one BookEntries row in step with an invoice. If the document already points to an
        /// entry, it updates that row in place; otherwise it inserts a new entry and stores its Id
        /// back on the document. Either way it then rebuilds the tax breakdown for that entry. It
        /// must run inside the caller's transaction, because its reads and writes assume the header
        /// update has already happened.
        /// </summary>
        static void CreateOrUpdateInvoiceBookEntry(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long documentId,
            SalesDocument document)
        {
            // It stays null when the document has no linked entry, or when the linked entry was
            // found to be missing during the update.
            long? bookEntryId = null;

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;

                // The current link is read from the database, not from the SalesDocument object,
                // so a link created on an earlier save is picked up.
                command.CommandText =
                @"
                    SELECT BookEntryId
                    FROM Documents
                    WHERE Id = $id
                      AND DocumentType = 'Invoice'
                    LIMIT 1;
                ";

                command.Parameters.AddWithValue("$id", documentId);

                var value = command.ExecuteScalar();

                // ExecuteScalar yields null when no row matches and DBNull when the row exists but
                // BookEntryId is NULL. Both cases leave bookEntryId unset.
                if (value != null && value != System.DBNull.Value)
                {
                    bookEntryId = System.Convert.ToInt64(value);
                }
            }

            // Groups the line items by their TaxRate, which is a percentage such as 10 or 8,
            // ordering the groups from the highest rate down. The same grouping is reused for the
            // breakdown rows, so their LineNo order follows this descending order.
            var taxGroups = document.Details
                .GroupBy(d => d.TaxRate)
                .OrderByDescending(g => g.Key)
                .ToList();

            string taxCategory;
            decimal? taxRate;
            // With no details, the category depends only on the header tax. A zero TaxAmount gives
            // the same label used for a 0% rate, and a nonzero one gives an empty string. TaxRate
            // is left null in both cases.
            if (taxGroups.Count == 0)
            {
                taxCategory = document.TaxAmount == 0 ? "対象外" : "";
                taxRate = null;
            }
            else if (taxGroups.Count > 1)
            {
                // When the details carry two or more distinct rates, the entry gets the mixed-rate
                // label and a NULL TaxRate. The per-rate figures then live only in
                // BookEntryTaxDetails.
                taxCategory = "混合税率";
                taxRate = null;
            }
            else
            {
                // With exactly one rate, that rate is stored on the entry. 10 and 8 each map to
                // their own label, 0 to the non-taxable label, and any other value to a generic
                // taxable label.
                var rate = taxGroups[0].Key;
                taxRate = rate;
                if (rate == 10m) taxCategory = "標準税率";
                else if (rate == 8m) taxCategory = "軽減税率";
                else if (rate == 0m) taxCategory = "対象外";
                else taxCategory = "課税";
            }

            // The note is built once and passed to whichever statement, UPDATE or INSERT, runs
            // below.
            var note = BuildInvoiceBookEntryNote(document);

            // The update path runs first. If it touches no row, the insert path below still runs
            // because bookEntryId is cleared.
            if (bookEntryId.HasValue)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    // Type, Item, PaymentMethod, SettlementDate and SettlementStatus are fixed
                    // literals. Every save therefore resets the settlement date to NULL and the
                    // status to the fixed value, overwriting any settlement recorded on the entry.
                    command.CommandText =
                    @"
                    UPDATE BookEntries
                    SET
                        Date = $date,
                        Type = '収入',
                        Item = '売上',
                        Amount = $amount,
                        TaxExcludedAmount = $taxExcludedAmount,
                        TaxAmount = $taxAmount,
                        TaxCategory = $taxCategory,
                        TaxRate = $taxRate,
                        PaymentMethod = '',
                        SettlementDueDate = $settlementDueDate,
                        SettlementDate = NULL,
                        SettlementStatus = '未決済',
                        Note = $note
                    WHERE Id = $id;
                ";

                    // Binds every parameter except $id, which this UPDATE needs and the INSERT
                    // below does not.
                    AddInvoiceBookEntryParameters(
                        command,
                        document,
                        taxCategory,
                        taxRate,
                        note
                    );

                    command.Parameters.AddWithValue("$id", bookEntryId.Value);

                    var affectedRows = command.ExecuteNonQuery();

                    // Zero affected rows means the linked entry no longer exists. Clearing
                    // bookEntryId makes the insert path create a replacement and relink the
                    // document to it.
                    if (affectedRows == 0)
                    {
                        bookEntryId = null;
                    }
                }
            }

            // Reached when there was no link, a NULL link, or a dangling link.
            if (!bookEntryId.HasValue)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    // The INSERT and a trailing SELECT run as one command, so ExecuteScalar
                    // returns the rowid the SELECT reports for the row just inserted on this
                    // connection.
                    command.CommandText =
                    @"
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
                        '収入',
                        '売上',
                        $amount,
                        $taxExcludedAmount,
                        $taxAmount,
                        $taxCategory,
                        $taxRate,
                        '',
                        $settlementDueDate,
                        NULL,
                        '未決済',
                        $note
                    );

                    SELECT last_insert_rowid();
                ";

                    AddInvoiceBookEntryParameters(
                        command,
                        document,
                        taxCategory,
                        taxRate,
                        note
                    );

                    // From here on bookEntryId always has a value, which the call to
                    // SaveInvoiceBookEntryTaxDetails at the end relies on.
                    bookEntryId = System.Convert.ToInt64(command.ExecuteScalar());

                    // Writes the new entry's Id into the invoice header so the next save takes the
                    // update path instead of inserting again.
                    using (var updateDocumentCommand = connection.CreateCommand())
                    {
                        updateDocumentCommand.Transaction = transaction;

                        updateDocumentCommand.CommandText =
                        @"
                    UPDATE Documents
                    SET BookEntryId = $bookEntryId
                    WHERE Id = $id
                      AND DocumentType = 'Invoice';
                ";

                        updateDocumentCommand.Parameters.AddWithValue(
                            "$bookEntryId",
                            bookEntryId.Value
                        );

                        updateDocumentCommand.Parameters.AddWithValue(
                            "$id",
                            documentId
                        );

                        updateDocumentCommand.ExecuteNonQuery();
                    }
                }
            }

            // Runs on both paths. The breakdown is rebuilt even when only header fields changed.
            SaveInvoiceBookEntryTaxDetails(
                connection,
                transaction,
                bookEntryId.Value,
                document,
                taxGroups
            );
        }

        /// <summary>
        /// Binds the parameters shared by the book-entry UPDATE and INSERT. Both statements use the
        /// same parameter names, so any new column must be added to both SQL texts and here.
        /// </summary>
        static void AddInvoiceBookEntryParameters(
            SqliteCommand command,
            SalesDocument document,
            string taxCategory,
            decimal? taxRate,
            string note)
        {
            // The entry date is the invoice's issue date in yyyy-MM-dd form, not the time of
            // saving.
            command.Parameters.AddWithValue(
                "$date",
                document.IssueDate.ToString("yyyy-MM-dd")
            );

            // Amount on the entry is the invoice total. The tax-excluded amount comes from
            // Subtotal and the tax from TaxAmount, all taken from the header, not recomputed from
            // details.
            command.Parameters.AddWithValue(
                "$amount",
                document.TotalAmount
            );

            command.Parameters.AddWithValue(
                "$taxExcludedAmount",
                document.Subtotal
            );

            command.Parameters.AddWithValue(
                "$taxAmount",
                document.TaxAmount
            );

            command.Parameters.AddWithValue(
                "$taxCategory",
                taxCategory
            );

            // A null rate, which occurs in the no-detail and mixed-rate cases, is written as SQL
            // NULL.
            command.Parameters.AddWithValue(
                "$taxRate",
                taxRate.HasValue
                    ? taxRate.Value
                    : System.DBNull.Value
            );

            // The invoice due date becomes the settlement due date. A missing due date becomes
            // NULL.
            command.Parameters.AddWithValue(
                "$settlementDueDate",
                document.DueDate.HasValue
                    ? document.DueDate.Value.ToString("yyyy-MM-dd")
                    : System.DBNull.Value
            );

            command.Parameters.AddWithValue(
                "$note",
                note
            );
        }

        /// <summary>
        /// Replaces the tax breakdown rows of one ledger entry, one row per tax rate found in the
        /// details. Each rate's base is the sum of its line Amounts and its tax is floored, so the
        /// rounding leftover is folded into the largest base. After that adjustment the breakdown's
        /// tax total equals document.TaxAmount.
        /// </summary>
        static void SaveInvoiceBookEntryTaxDetails(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long bookEntryId,
            SalesDocument document,
            List<IGrouping<decimal, SalesDocumentDetail>> taxGroups)
        {
            // Old breakdown rows are always cleared first, so a rate dropped from the invoice
            // leaves no stale row behind.
            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;

                deleteCommand.CommandText =
                @"DELETE FROM BookEntryTaxDetails WHERE BookEntryId = $bookEntryId;";

                deleteCommand.Parameters.AddWithValue(
                    "$bookEntryId",
                    bookEntryId
                );

                deleteCommand.ExecuteNonQuery();
            }

            // With no details, the entry ends up with no breakdown rows at all, even when the
            // header has a nonzero TaxAmount.
            if (taxGroups.Count == 0)
                return;

            // baseAmounts[i] lines up with taxGroups[i], so index i refers to the same rate in
            // every list below.
            var baseAmounts = taxGroups
                .Select(g => g.Sum(d => d.Amount))
                .ToList();

            var taxAmounts = new List<decimal>();

            for (var i = 0; i < taxGroups.Count; i++)
            {
                // Tax is rate percent of the base, rounded down. For example, a base of 1005 at
                // rate 10 gives 100.5, floored to 100. Floor rounds toward negative infinity, so a
                // negative base of -1005 gives -101.
                var tax = System.Math.Floor(
                    baseAmounts[i] * taxGroups[i].Key / 100m
                );

                taxAmounts.Add(tax);
            }

            // diff is what the floored per-rate taxes are missing relative to the header's
            // TaxAmount. It may be positive, negative or zero.
            var diff = document.TaxAmount - taxAmounts.Sum();

            if (diff != 0 && taxAmounts.Count > 0)
            {
                // Finds the group with the largest base. Strict greater-than keeps the first one
                // on ties, and because the groups are ordered by descending rate, ties go to the
                // higher rate.
                var maxIndex = 0;
                var maxBase = baseAmounts[0];

                for (var i = 1; i < baseAmounts.Count; i++)
                {
                    if (baseAmounts[i] > maxBase)
                    {
                        maxBase = baseAmounts[i];
                        maxIndex = i;
                    }
                }

                // The whole difference goes to one row. For example, 1000 at 10% and 500 at 8%
                // floor to 100 and 40. With a header TaxAmount of 141, diff is 1 and the 10% row
                // becomes 101.
                taxAmounts[maxIndex] += diff;
            }

            for (var i = 0; i < taxGroups.Count; i++)
            {
                var taxRate = taxGroups[i].Key;

                string taxCategory;

                // The same rate-to-label mapping as the single-rate case of
                // CreateOrUpdateInvoiceBookEntry, so a one-rate invoice gets matching labels on
                // the entry and on its breakdown row.
                if (taxRate == 10m) taxCategory = "標準税率";
                else if (taxRate == 8m) taxCategory = "軽減税率";
                else if (taxRate == 0m) taxCategory = "対象外";
                else taxCategory = "課税";

                var taxExcludedAmount = baseAmounts[i];
                var taxAmount = taxAmounts[i];
                // Gross is the base plus the adjusted tax. In the example above, that gives 1101
                // for the 10% row and 540 for the 8% row.
                var grossAmount = taxExcludedAmount + taxAmount;

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    command.CommandText =
                    @"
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

                    command.Parameters.AddWithValue(
                        "$bookEntryId",
                        bookEntryId
                    );

                    // Breakdown line numbers start at 1 and follow the descending-rate order of
                    // taxGroups.
                    command.Parameters.AddWithValue(
                        "$lineNo",
                        i + 1
                    );

                    command.Parameters.AddWithValue(
                        "$taxCategory",
                        taxCategory
                    );

                    command.Parameters.AddWithValue(
                        "$taxRate",
                        taxRate
                    );

                    command.Parameters.AddWithValue(
                        "$grossAmount",
                        grossAmount
                    );

                    command.Parameters.AddWithValue(
                        "$taxExcludedAmount",
                        taxExcludedAmount
                    );

                    command.Parameters.AddWithValue(
                        "$taxAmount",
                        taxAmount
                    );

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Joins the non-blank values of customer company name, document number and subject, in
        /// that order, with " / ". For example, a company "K", an empty number and a subject
        /// "Repair" give "K / Repair"; if all three are blank the note is an empty string.
        /// </summary>
        static string BuildInvoiceBookEntryNote(SalesDocument document)
        {
            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(document.CustomerCompanyName))
            {
                parts.Add(document.CustomerCompanyName);
            }

            if (!string.IsNullOrWhiteSpace(document.DocumentNumber))
            {
                parts.Add(document.DocumentNumber);
            }

            if (!string.IsNullOrWhiteSpace(document.Subject))
            {
                parts.Add(document.Subject);
            }

            return string.Join(" / ", parts);
        }

        /// <summary>
        /// Reads one invoice header and its line items on a single connection. It returns null when
        /// no invoice row has this Id, including when the Id belongs to a document of another type.
        /// </summary>
        public static SalesDocument LoadInvoice(long documentId)
        {
            InitializeDatabase();

            SalesDocument document;

            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    // The reader below maps columns by position, so the order of this SELECT list
                    // must stay aligned with the ordinals 0 to 34 used in the initializer.
                    command.CommandText =
                    @"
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
                      AND DocumentType = 'Invoice'
                    LIMIT 1;
                ";

                    command.Parameters.AddWithValue("$id", documentId);

                    using (var reader = command.ExecuteReader())
                    {
                        // Returning here disposes the reader, command and connection through their
                        // using blocks.
                        if (!reader.Read())
                        {
                            return null;
                        }

                        // Nullable id and date columns are checked with IsDBNull before reading.
                        // The dates are parsed from the text form that UpdateInvoice writes.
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
                            IssueDate = System.DateTime.Parse(
                                reader.GetString(4)
                            ),
                            DueDate = reader.IsDBNull(5)
                                ? null
                                : System.DateTime.Parse(reader.GetString(5)),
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
                }

                using (var command = connection.CreateCommand())
                {
                    // Rows come back in saved line order. Id breaks ties if two rows share a
                    // LineNo.
                    command.CommandText =
                    @"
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
                        documentId
                    );

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Details are appended in query order, so after a load and save,
                            // UpdateInvoice renumbers them 1, 2, 3 in the same sequence.
                            document.Details.Add(
                                new SalesDocumentDetail
                                {
                                    Id = reader.GetInt64(0),
                                    ProductId = reader.IsDBNull(1)
                                        ? null
                                        : reader.GetInt64(1),
                                    Description = GetString(reader, 2),
                                    Quantity = reader.GetDecimal(3),
                                    Unit = GetString(reader, 4),
                                    UnitPrice = reader.GetDecimal(5),
                                    TaxRate = reader.GetDecimal(6),
                                    Amount = reader.GetDecimal(7),
                                    Note = GetString(reader, 8)
                                }
                            );
                        }
                    }
                }
            }

            // Only reached when the header row was found, so document is always assigned here.
            return document;
        }

        /// <summary>
        /// Returns every invoice header for listing, newest first, without line items. An empty
        /// table gives an empty list, not null.
        /// </summary>
        public static List<SalesDocument> LoadInvoices()
        {
            InitializeDatabase();

            var documents = new List<SalesDocument>();

            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    // A reduced projection: DueDate, SourceDocumentId and all issuer and customer
                    // contact fields except the company name are not read. Documents from this
                    // list should not be saved back with UpdateInvoice, since the unread fields
                    // would be written as defaults.
                    command.CommandText =
                    @"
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
                WHERE DocumentType = 'Invoice'
                ORDER BY IssueDate DESC, Id DESC;
            ";

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Details are not loaded here; callers needing them must use
                            // LoadInvoice with the Id.
                            documents.Add(
                                new SalesDocument
                                {
                                    Id = reader.GetInt64(0),
                                    DocumentNumber = GetString(reader, 1),
                                    CustomerId = reader.IsDBNull(2)
                                        ? null
                                        : reader.GetInt64(2),
                                    IssueDate = System.DateTime.Parse(
                                        reader.GetString(3)
                                    ),
                                    Subject = GetString(reader, 4),
                                    PersonInCharge = GetString(reader, 5),
                                    Notes = GetString(reader, 6),
                                    PaymentTerms = GetString(reader, 7),
                                    Subtotal = reader.GetDecimal(8),
                                    TaxAmount = reader.GetDecimal(9),
                                    TotalAmount = reader.GetDecimal(10),
                                    Status = GetString(reader, 11),
                                    CustomerCompanyName = GetString(reader, 12)
                                }
                            );
                        }

                        // Returning inside the using blocks still disposes the reader, command and
                        // connection before the caller receives the list.
                        return documents;
                    }
                }
            }
        }
    }
}
