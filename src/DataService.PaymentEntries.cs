/*
 * Keeps the Payments table and its linked BookEntries and BookEntryTaxDetails rows in step, and
 * reads payments back for display and editing. The private helpers take an open connection and
 * transaction from the caller, so an entry write, its tax detail rewrite and any deletion commit
 * or fail together. Each public method opens its own connection after InitializeDatabase. A direct
 * payment has no InvoiceDocumentId and owns a BookEntries row recorded as '収入'/'売上', with its tax
 * split stored in BookEntryTaxDetails; LoadPayment reads that split back. DeletePayment removes a
 * payment, then either resets the invoice's entry to unsettled or deletes the payment's own entry,
 * and GetNextReceiptNumber derives the next yearly receipt number from the Receipts table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace VelviVex
{
    public static partial class DataService
    {
        /// <summary>
        /// Marks the book entry attached to an invoice document as unsettled again: it clears the
        /// payment method and settlement date and sets the status to '未決済'. When the invoice has no
        /// entry id, it returns without doing anything. SettlementDueDate and the amounts are left
        /// as they are. It runs on the caller's transaction, so the reset is undone if the
        /// surrounding delete rolls back.
        /// </summary>
        private static void ResetInvoiceBookEntrySettlement(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long invoiceDocumentId)
        {
            long? bookEntryId =
                GetDocumentBookEntryId(connection, transaction, invoiceDocumentId);

            if (bookEntryId == null)
                return;

            using SqliteCommand resetCmd = connection.CreateCommand();
            // Microsoft.Data.Sqlite requires each command to carry the pending transaction
            // explicitly; the connection's open transaction is not attached to new commands on its
            // own.
            resetCmd.Transaction = transaction;
            resetCmd.CommandText =
                """
                UPDATE BookEntries
                SET
                    PaymentMethod = '',
                    SettlementDate = NULL,
                    SettlementStatus = '未決済'
                WHERE Id = $id;
            """;

            resetCmd.Parameters.AddWithValue("$id", bookEntryId.Value);
            resetCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts a new sales book entry for a direct payment, writes the matching tax detail rows
        /// under the new id, and returns that id. Type and Item are fixed literals, and dates are
        /// stored as yyyy-MM-dd text. Null strings become '', and a missing tax rate or date
        /// becomes SQL NULL. Must run inside the caller's transaction so the entry and its tax
        /// details are committed together.
        /// </summary>
        private static long CreateDirectPaymentBookEntry(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PaymentRecord payment)
        {
            DateTime? settlementDate =
                GetEffectivePaymentSettlementDate(payment);

            using SqliteCommand cmd = connection.CreateCommand();
            cmd.Transaction = transaction;

            // The INSERT and SELECT last_insert_rowid() run as one command. The INSERT yields no
            // rows, so ExecuteScalar returns the id produced by the SELECT on this same
            // connection.
            cmd.CommandText =
                """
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
                        $paymentMethod,
                        $settlementDueDate,
                        $settlementDate,
                        $settlementStatus,
                        $note
                    );

                SELECT last_insert_rowid();
            """;

            cmd.Parameters.AddWithValue(
                "$date",
                payment.PaymentDate.ToString("yyyy-MM-dd"));

            // Amount is the tax-inclusive total, while TaxExcludedAmount and TaxAmount are stored
            // as the payment supplies them; they are not recomputed from the detail rows written
            // below.
            cmd.Parameters.AddWithValue("$amount", payment.Amount);
            cmd.Parameters.AddWithValue(
                "$taxExcludedAmount",
                payment.TaxExcludedAmount);

            cmd.Parameters.AddWithValue(
                "$taxAmount",
                payment.TaxAmount);

            cmd.Parameters.AddWithValue(
                "$taxCategory",
                payment.TaxCategory ?? "");

            // A null rate is stored as SQL NULL rather than 0, so LoadPayment's IsDBNull check
            // restores it as null on read-back.
            cmd.Parameters.AddWithValue(
                "$taxRate",
                payment.TaxRate.HasValue
                    ? payment.TaxRate.Value
                    : DBNull.Value);

            cmd.Parameters.AddWithValue(
                "$paymentMethod",
                payment.PaymentMethod ?? "");

            cmd.Parameters.AddWithValue(
                "$settlementDueDate",
                payment.SettlementDueDate.HasValue
                    ? payment.SettlementDueDate.Value.ToString("yyyy-MM-dd")
                    : DBNull.Value);

            cmd.Parameters.AddWithValue(
                "$settlementDate",
                settlementDate.HasValue
                    ? settlementDate.Value.ToString("yyyy-MM-dd")
                    : DBNull.Value);

            cmd.Parameters.AddWithValue(
                "$settlementStatus",
                payment.SettlementStatus ?? "");

            // The note is rebuilt from payment fields on every write, so any text placed in the
            // entry's Note column by other means is replaced.
            cmd.Parameters.AddWithValue(
                "$note",
                BuildPaymentBookEntryNote(payment));

            // Tax details are written only after the id is known, because every detail row is
            // keyed by BookEntryId.
            long bookEntryId =
                Convert.ToInt64(cmd.ExecuteScalar());

            SaveDirectPaymentTaxDetailsInsideTransaction(
                connection,
                transaction,
                bookEntryId,
                payment);

            return bookEntryId;
        }

        /// <summary>
        /// Overwrites every column of an existing direct-payment entry with the payment's current
        /// values, including resetting Type and Item to the sales literals, then replaces its tax
        /// detail rows. Parameter handling mirrors CreateDirectPaymentBookEntry, so a change to how
        /// one column is encoded has to be made in both methods.
        /// </summary>
        private static void UpdateDirectPaymentBookEntry(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long bookEntryId,
            PaymentRecord payment)
        {
            DateTime? settlementDate =
                GetEffectivePaymentSettlementDate(payment);

            using SqliteCommand cmd = connection.CreateCommand();
            cmd.Transaction = transaction;

            cmd.CommandText =
                """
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
                    PaymentMethod = $paymentMethod,
                    SettlementDueDate = $settlementDueDate,
                    SettlementDate = $settlementDate,
                    SettlementStatus = $settlementStatus,
                    Note = $note
                WHERE Id = $id;
            """;

            cmd.Parameters.AddWithValue(
                "$date",
                payment.PaymentDate.ToString("yyyy-MM-dd"));

            cmd.Parameters.AddWithValue("$amount", payment.Amount);
            cmd.Parameters.AddWithValue(
                "$taxExcludedAmount",
                payment.TaxExcludedAmount);

            cmd.Parameters.AddWithValue(
                "$taxAmount",
                payment.TaxAmount);

            cmd.Parameters.AddWithValue(
                "$taxCategory",
                payment.TaxCategory ?? "");

            cmd.Parameters.AddWithValue(
                "$taxRate",
                payment.TaxRate.HasValue
                    ? payment.TaxRate.Value
                    : DBNull.Value);

            cmd.Parameters.AddWithValue(
                "$paymentMethod",
                payment.PaymentMethod ?? "");

            cmd.Parameters.AddWithValue(
                "$settlementDueDate",
                payment.SettlementDueDate.HasValue
                    ? payment.SettlementDueDate.Value.ToString("yyyy-MM-dd")
                    : DBNull.Value);

            cmd.Parameters.AddWithValue(
                "$settlementDate",
                settlementDate.HasValue
                    ? settlementDate.Value.ToString("yyyy-MM-dd")
                    : DBNull.Value);

            cmd.Parameters.AddWithValue(
                "$settlementStatus",
                payment.SettlementStatus ?? "");

            cmd.Parameters.AddWithValue(
                "$note",
                BuildPaymentBookEntryNote(payment));

            cmd.Parameters.AddWithValue("$id", bookEntryId);

            int rows =
                cmd.ExecuteNonQuery();

            // Zero affected rows means the stored BookEntryId points at no entry. Throwing here
            // stops the tax detail rewrite from creating rows for a nonexistent entry and lets the
            // caller's transaction fail.
            if (rows == 0)
                throw new InvalidOperationException(
                    "連携された帳簿データが見つかりません。");

            SaveDirectPaymentTaxDetailsInsideTransaction(
                connection,
                transaction,
                bookEntryId,
                payment);
        }

        private static void SaveDirectPaymentTaxDetailsInsideTransaction(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long bookEntryId,
            PaymentRecord payment)
        {
            using (SqliteCommand deleteCmd = connection.CreateCommand())
            {
                deleteCmd.Transaction = transaction;

                deleteCmd.CommandText =
                    """
                    DELETE FROM BookEntryTaxDetails
                    WHERE BookEntryId = $bookEntryId;
                """;

                deleteCmd.Parameters.AddWithValue(
                    "$bookEntryId",
                    bookEntryId);

                deleteCmd.ExecuteNonQuery();
            }

            // This return comes only after the delete, so clearing the category on an edit also
            // removes the old detail rows.
            if (string.IsNullOrWhiteSpace(payment.TaxCategory))
                return;

            if (payment.TaxCategory == "混合税率")
            {
                InsertDirectPaymentTaxDetail(
                    connection,
                    transaction,
                    bookEntryId,
                    1,
                    "標準税率 10%",
                    10,
                    payment.Mixed10GrossAmount);

                InsertDirectPaymentTaxDetail(
                    connection,
                    transaction,
                    bookEntryId,
                    2,
                    "軽減税率 8%",
                    8,
                    payment.Mixed8GrossAmount);

                return;
            }

            // Single-rate line: the whole Amount is treated as tax-inclusive and split using the
            // payment's own rate.
            InsertDirectPaymentTaxDetail(
                connection,
                transaction,
                bookEntryId,
                1,
                payment.TaxCategory,
                payment.TaxRate,
                payment.Amount);
        }

        /// <summary>
        /// Writes one tax detail row, deriving the tax from a tax-inclusive gross amount. A gross
        /// amount of zero or less is skipped, so no row with that LineNo is written.
        /// </summary>
        private static void InsertDirectPaymentTaxDetail(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long bookEntryId,
            int lineNo,
            string taxCategory,
            decimal? taxRate,
            decimal grossAmount)
        {
            if (grossAmount <= 0m)
                return;

            // Only rates of exactly 10 or 8 produce tax. Any other rate, or a null rate, leaves
            // the tax at 0 and the excluded amount equal to the gross.
            decimal taxAmount = 0m;

            // The tax is the inclusive share rounded down. At 10%, a gross of 1100 gives
            // floor(1100*10/110)=100 with 1000 excluded, and a gross of 1234 gives
            // floor(112.18...)=112 with 1122 excluded. At 8%, a gross of 1080 gives
            // floor(1080*8/108)=80 with 1000 excluded.
            if (taxRate == 10m)
                taxAmount = Math.Floor(grossAmount * 10m / 110m);
            else if (taxRate == 8m)
                taxAmount = Math.Floor(grossAmount * 8m / 108m);

            // Computed as a remainder so that excluded plus tax always equals the gross exactly;
            // the fraction dropped from the tax stays in the excluded amount.
            decimal taxExcludedAmount =
                grossAmount - taxAmount;

            using SqliteCommand cmd = connection.CreateCommand();

            cmd.Transaction = transaction;

            cmd.CommandText =
                """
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
            """;

            cmd.Parameters.AddWithValue(
                "$bookEntryId",
                bookEntryId);

            cmd.Parameters.AddWithValue(
                "$lineNo",
                lineNo);

            cmd.Parameters.AddWithValue(
                "$taxCategory",
                taxCategory ?? "");

            cmd.Parameters.AddWithValue(
                "$taxRate",
                taxRate.HasValue
                    ? taxRate.Value
                    : DBNull.Value);

            cmd.Parameters.AddWithValue(
                "$grossAmount",
                grossAmount);

            cmd.Parameters.AddWithValue(
                "$taxExcludedAmount",
                taxExcludedAmount);

            cmd.Parameters.AddWithValue(
                "$taxAmount",
                taxAmount);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes one book entry together with its tax detail rows, deleting the details first so
        /// no detail row is left pointing at a removed entry id. Both deletes use the caller's
        /// transaction, and an id with no rows simply affects nothing.
        /// </summary>
        private static void DeleteBookEntryInsideTransaction(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long bookEntryId)
        {
            using (SqliteCommand deleteTaxDetailCmd = connection.CreateCommand())
            {
                deleteTaxDetailCmd.Transaction = transaction;

                deleteTaxDetailCmd.CommandText =
                    """
                    DELETE FROM BookEntryTaxDetails
                    WHERE BookEntryId = $id;
                """;

                deleteTaxDetailCmd.Parameters.AddWithValue(
                    "$id",
                    bookEntryId);

                deleteTaxDetailCmd.ExecuteNonQuery();
            }

            using SqliteCommand deleteCmd = connection.CreateCommand();

            deleteCmd.Transaction = transaction;

            deleteCmd.CommandText =
                """
                DELETE FROM BookEntries
                WHERE Id = $id;
            """;

            deleteCmd.Parameters.AddWithValue("$id", bookEntryId);

            deleteCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Joins the non-blank values of company name, payment number, payment method and note, in
        /// that order, with ' / '. For example, company 'A' and method 'B' with no number or note
        /// gives 'A / B', and all blank fields give an empty string.
        /// </summary>
        private static string BuildPaymentBookEntryNote(PaymentRecord payment)
        {
            var notes =
                new List<string>();

            if (!string.IsNullOrWhiteSpace(payment.CustomerCompanyName))
                notes.Add(payment.CustomerCompanyName);

            if (!string.IsNullOrWhiteSpace(payment.PaymentNumber))
                notes.Add(payment.PaymentNumber);

            if (!string.IsNullOrWhiteSpace(payment.PaymentMethod))
                notes.Add(payment.PaymentMethod);

            if (!string.IsNullOrWhiteSpace(payment.Note))
                notes.Add(payment.Note);

            return string.Join(" / ", notes);
        }

        /// <summary>
        /// Reports whether any document of type 'Invoice' references the entry id, using its own
        /// short-lived connection. COUNT(*) returns a row even when nothing matches, so no match
        /// yields 0 and false.
        /// </summary>
        public static bool IsInvoiceLinkedBookEntry(long bookEntryId)
        {
            InitializeDatabase();

            using var connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            using var cmd =
                connection.CreateCommand();

            cmd.CommandText =
                """
                SELECT COUNT(*)
                FROM Documents
                WHERE BookEntryId = $bookEntryId
                  AND DocumentType = 'Invoice';
            """;

            cmd.Parameters.AddWithValue(
                "$bookEntryId",
                bookEntryId);

            // The ?? 0 guards only against a null scalar, and Convert.ToInt64 turns the count into
            // a long whatever numeric type SQLite returns.
            long count =
                Convert.ToInt64(cmd.ExecuteScalar() ?? 0);

            return count > 0;
        }

        /// <summary>
        /// Runs the same check against Payments: it returns true when at least one payment row
        /// holds the entry id, whether that payment is invoice-linked or direct.
        /// </summary>
        public static bool IsPaymentLinkedBookEntry(long bookEntryId)
        {
            InitializeDatabase();

            using var connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            using var cmd =
                connection.CreateCommand();

            cmd.CommandText =
                """
                SELECT COUNT(*)
                FROM Payments
                WHERE BookEntryId = $bookEntryId;
            """;

            cmd.Parameters.AddWithValue(
                "$bookEntryId",
                bookEntryId);

            long count =
                Convert.ToInt64(cmd.ExecuteScalar() ?? 0);

            return count > 0;
        }

        /// <summary>
        /// Reads every payment, newest payment date first and, within a date, highest id first.
        /// This list query selects neither BookEntryId nor any tax column, so those properties keep
        /// PaymentRecord's defaults; LoadPayment fills them for a single record.
        /// </summary>
        public static List<PaymentRecord> LoadPayments()
        {
            InitializeDatabase();

            var payments =
                new List<PaymentRecord>();

            using var connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            using var cmd =
                connection.CreateCommand();

            cmd.CommandText =
                """
                SELECT
                    Id,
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
                    CustomerCompanyName
                FROM Payments
                ORDER BY PaymentDate DESC, Id DESC;
            """;

            using var reader =
                cmd.ExecuteReader();

            while (reader.Read())
            {
                // Column indexes in the initializer must follow the SELECT list order. The two
                // settlement dates are checked with IsDBNull before DateTime.Parse, while
                // PaymentDate is parsed without a null check.
                payments.Add(new PaymentRecord
                {
                    Id = reader.GetInt64(0),
                    PaymentNumber = GetString(reader, 1),
                    InvoiceDocumentId =
                        reader.IsDBNull(2)
                            ? null
                            : reader.GetInt64(2),
                    CustomerId =
                        reader.IsDBNull(3)
                            ? null
                            : reader.GetInt64(3),
                    PaymentDate =
                        DateTime.Parse(
                            reader.GetString(4)),
                    Amount =
                        reader.GetDecimal(5),
                    PaymentMethod =
                        GetString(reader, 6),
                    SettlementDueDate =
                        reader.IsDBNull(7)
                            ? null
                            : DateTime.Parse(
                                reader.GetString(7)),
                    SettlementDate =
                        reader.IsDBNull(8)
                            ? null
                            : DateTime.Parse(
                                reader.GetString(8)),
                    SettlementStatus =
                        GetString(reader, 9),
                    Note =
                        GetString(reader, 10),
                    CustomerCompanyName =
                        GetString(reader, 11)
                });
            }

            return payments;
        }

        /// <summary>
        /// Loads one payment by id, or returns null when no row matches. For a direct payment with
        /// a linked entry, it then fills the tax fields from that BookEntries row. For '混合税率', it
        /// also fills the two mixed gross amounts from the entry's tax details, reversing what the
        /// create and save helpers above write.
        /// </summary>
        public static PaymentRecord LoadPayment(long paymentId)
        {
            InitializeDatabase();

            using var connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            using var cmd =
                connection.CreateCommand();

            cmd.CommandText =
                """
                SELECT
                    Id,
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
                    BookEntryId
                FROM Payments
                WHERE Id = $id
                LIMIT 1;
            """;

            cmd.Parameters.AddWithValue("$id", paymentId);

            using var reader =
                cmd.ExecuteReader();

            if (!reader.Read())
                return null;

            // Uses the same column mapping as LoadPayments, plus BookEntryId at index 12.
            var payment = new PaymentRecord
            {
                Id = reader.GetInt64(0),
                PaymentNumber = GetString(reader, 1),
                InvoiceDocumentId =
                    reader.IsDBNull(2)
                        ? null
                        : reader.GetInt64(2),
                CustomerId =
                    reader.IsDBNull(3)
                        ? null
                        : reader.GetInt64(3),
                PaymentDate =
                    DateTime.Parse(
                        reader.GetString(4)),
                Amount =
                    reader.GetDecimal(5),
                PaymentMethod =
                    GetString(reader, 6),
                SettlementDueDate =
                    reader.IsDBNull(7)
                        ? null
                        : DateTime.Parse(
                            reader.GetString(7)),
                SettlementDate =
                    reader.IsDBNull(8)
                        ? null
                        : DateTime.Parse(
                            reader.GetString(8)),
                SettlementStatus =
                    GetString(reader, 9),
                Note =
                    GetString(reader, 10),
                CustomerCompanyName =
                    GetString(reader, 11),
                BookEntryId =
                    reader.IsDBNull(12)
                        ? null
                        : reader.GetInt64(12)
            };

            // 請求書と紐づく入金は、請求書ヘッダの税額情報をそのまま使う
            if (payment.InvoiceDocumentId != null)
                return payment;

            // 請求書と紐づかない直接売上は BookEntries の税情報を読み戻す
            if (payment.BookEntryId != null)
            {
                // All payment columns have been copied, so the first reader is closed before the
                // second query runs on the same connection.
                reader.Close();

                using var bookEntryCmd =
                    connection.CreateCommand();

                bookEntryCmd.CommandText =
                    """
                    SELECT
                        TaxExcludedAmount,
                        TaxAmount,
                        TaxCategory,
                        TaxRate
                    FROM BookEntries
                    WHERE Id = $bookEntryId
                    LIMIT 1;
                """;

                bookEntryCmd.Parameters.AddWithValue(
                    "$bookEntryId",
                    payment.BookEntryId.Value);

                using var bookReader =
                    bookEntryCmd.ExecuteReader();

                // If the linked entry row is missing, the tax fields stay unset and the payment is
                // still returned.
                if (bookReader.Read())
                {
                    payment.TaxExcludedAmount =
                        bookReader.GetDecimal(0);

                    payment.TaxAmount =
                        bookReader.GetDecimal(1);

                    payment.TaxCategory =
                        GetString(bookReader, 2);

                    payment.TaxRate =
                        bookReader.IsDBNull(3)
                            ? null
                            : bookReader.GetDecimal(3);
                }

                // 混合税率の詳細も呼び戻す
                if (payment.TaxCategory == "混合税率")
                {
                    // The entry reader is closed before LoadBookEntryTaxDetails runs, since its
                    // values have already been copied into the payment.
                    bookReader.Close();

                    var taxDetails =
                        LoadBookEntryTaxDetails(
                            payment.BookEntryId.Value);

                    // Totals are summed per rate rather than taken by line number. With only an 8%
                    // line present, Mixed10GrossAmount becomes 0, because Sum over no rows is 0.
                    payment.Mixed10GrossAmount =
                        taxDetails
                            .Where(x => x.TaxRate == 10m)
                            .Sum(x => x.GrossAmount);

                    payment.Mixed8GrossAmount =
                        taxDetails
                            .Where(x => x.TaxRate == 8m)
                            .Sum(x => x.GrossAmount);
                }
            }

            return payment;
        }

        /// <summary>
        /// Deletes a payment and undoes its bookkeeping effect in one transaction. The payment row
        /// is removed first. Then an invoice-linked payment resets the invoice's entry to
        /// unsettled, while a direct payment loses its own entry and tax details. Any exception
        /// rolls everything back and is rethrown to the caller, including the one for a missing
        /// payment.
        /// </summary>
        public static void DeletePayment(long paymentId)
        {
            InitializeDatabase();

            using var connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            using var transaction =
                connection.BeginTransaction();

            try
            {
                // -------------------------------------------------------
                // 削除対象の入金から請求書IDと帳簿カード(BookEntry)IDを
                // 取得する
                // -------------------------------------------------------
                long? invoiceDocumentId  = null;
                long? bookEntryId        = null;

                // Both ids are read before the row is deleted because they are needed afterwards
                // to find the entries to reset or remove.
                using (var selectCmd = connection.CreateCommand())
                {
                    selectCmd.Transaction = transaction;
                    selectCmd.CommandText =
                        """
                        SELECT InvoiceDocumentId, BookEntryId
                        FROM Payments
                        WHERE Id = $id
                        LIMIT 1;
                    """;
                    selectCmd.Parameters.AddWithValue("$id", paymentId);
                    using var r = selectCmd.ExecuteReader();
                    // A missing payment throws inside the try, so the catch rolls back the
                    // untouched transaction and rethrows.
                    if (!r.Read())
                        throw new InvalidOperationException(
                            "削除対象の入金記録が見つかりません。");

                    invoiceDocumentId =
                        r.IsDBNull(0) ? null : r.GetInt64(0);
                    bookEntryId =
                        r.IsDBNull(1) ? null : r.GetInt64(1);
                }

                // -------------------------------------------------------
                // 入金レコード本体を削除する
                // -------------------------------------------------------
                using (var deleteCmd = connection.CreateCommand())
                {
                    deleteCmd.Transaction = transaction;
                    deleteCmd.CommandText =
                        """
                        DELETE FROM Payments
                        WHERE Id = $id;
                    """;
                    deleteCmd.Parameters.AddWithValue("$id", paymentId);
                    deleteCmd.ExecuteNonQuery();
                }

                // -------------------------------------------------------
                // 請求書と紐づく入金の場合は請求書の帳簿カードの
                // 入金状態を戻す。
                // 請求書の帳簿カードと同じものは維持し、
                // それ以外の入金の帳簿カードは削除する。
                // -------------------------------------------------------
                if (invoiceDocumentId.HasValue)
                {
                    // The invoice's entry is reset even when the payment has no BookEntryId of its
                    // own.
                    ResetInvoiceBookEntrySettlement(
                        connection,
                        transaction,
                        invoiceDocumentId.Value);

                    // 請求書の帳簿カードでなければ削除する
                    if (bookEntryId.HasValue)
                    {
                        // The invoice's entry id is looked up again to compare with the payment's
                        // own. If both are the same entry, it was only reset above and is kept,
                        // because the invoice document still refers to it.
                        long? documentBookEntryId =
                            GetDocumentBookEntryId(
                                connection,
                                transaction,
                                invoiceDocumentId.Value);

                        bool isInvoiceBookEntry =
                            documentBookEntryId.HasValue
                            && documentBookEntryId.Value == bookEntryId.Value;

                        // A different entry id, or an invoice with no entry at all, means the
                        // payment's entry is separate from the invoice's, so it is deleted along
                        // with its tax details.
                        if (!isInvoiceBookEntry)
                        {
                            DeleteBookEntryInsideTransaction(
                                connection, transaction, bookEntryId.Value);
                        }
                    }
                }
                else if (bookEntryId.HasValue)
                {
                    // A direct payment's entry is deleted outright; a payment with neither id
                    // leaves the books untouched.
                    DeleteBookEntryInsideTransaction(
                        connection, transaction, bookEntryId.Value);
                }

                // Commit is reached only when every step above has succeeded without throwing.
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Proposes the next receipt number for the year of receiptDate, in the form
        /// RCT-&lt;year&gt;-NNNN. It reads the greatest existing number with that year's prefix and
        /// adds one. Nothing is written here, so the value is only a proposal until a receipt
        /// carrying it is saved.
        /// </summary>
        public static string GetNextReceiptNumber(DateTime receiptDate)
        {
            InitializeDatabase();

            using var connection =
                new SqliteConnection(ConnectionString);

            connection.Open();

            string prefix =
                $"RCT-{receiptDate.Year}-";

            using var cmd =
                connection.CreateCommand();

            cmd.CommandText =
                """
                SELECT ReceiptNumber
                FROM Receipts
                WHERE ReceiptNumber LIKE $prefix
                ORDER BY ReceiptNumber DESC
                LIMIT 1;
            """;

            // The LIKE pattern is the prefix followed by %, matching every number of that year.
            // ORDER BY DESC on the text with LIMIT 1 returns the greatest one in string order.
            cmd.Parameters.AddWithValue(
                "$prefix",
                prefix + "%");

            object result =
                cmd.ExecuteScalar();

            // Starts at 1 for a year with no receipts, so the first number ends in 0001.
            int nextNumber = 1;

            if (result != null &&
                result != DBNull.Value)
            {
                string lastNumber =
                    result.ToString() ?? "";

                // Stripping the prefix leaves the counter text: if it ends in 0042, TryParse gives
                // 42 and the next number ends in 0043. Text that does not parse as an integer
                // leaves the counter at 1.
                string numberText =
                    lastNumber.Replace(prefix, "");

                if (int.TryParse(numberText, out int current))
                {
                    nextNumber = current + 1;
                }
            }

            // The 0000 format pads to four digits but does not truncate, so a counter of 10000
            // prints in full.
            return $"{prefix}{nextNumber:0000}";
        }
    }
}
