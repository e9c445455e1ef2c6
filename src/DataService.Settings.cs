/*
 * Stores and reads the records of a small SQLite business database: a single company-settings row,
 * customer and product records, the active tax-rate and payment-method lists, and saved estimates
 * with their line items. Every method calls InitializeDatabase first, then opens its own
 * connection from ConnectionString, runs parameterized SQL and disposes the connection when it
 * returns, so calls share no state except the database file. Text fields that are null in the
 * model are written as empty strings, and each insert returns the new row's Id by running SELECT
 * last_insert_rowid() in the same command. GetNextEstimateNumber derives the next number from
 * estimates already stored by SaveEstimate, which writes the 'Estimate' type that the lookup
 * filters on.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace VelviVex;

public static partial class DataService
{
    /// <summary>
    /// Writes the settings as an upsert on the fixed Id 1. The first save inserts the row and each
    /// later save overwrites every column of that same row, so the table holds at most one settings
    /// row from this method.
    /// </summary>
    public static void SaveCompanySettings(CompanySettings settings)
    {
        // Runs before the connection is opened, like in every other method here, so each method
        // can be called first without a separate setup step.
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // ON CONFLICT(Id) needs Id to be a primary or unique key, or SQLite rejects the statement;
        // excluded refers to the values of the row that failed to insert, so every listed column
        // takes the new value.
        command.CommandText = @"
                INSERT INTO CompanySettings
                (
                    Id,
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
                )
                VALUES
                (
                    1,
                    $companyName,
                    $postalCode,
                    $address,
                    $address2,
                    $phone,
                    $fax,
                    $email,
                    $invoiceRegistrationNumber,
                    $bankName,
                    $bankBranchName,
                    $bankAccountType,
                    $bankAccountNumber,
                    $bankAccountHolder
                )
                ON CONFLICT(Id) DO UPDATE SET
                    CompanyName = excluded.CompanyName,
                    PostalCode = excluded.PostalCode,
                    Address = excluded.Address,
                    Address2 = excluded.Address2,
                    Phone = excluded.Phone,
                    Fax = excluded.Fax,
                    Email = excluded.Email,
                    InvoiceRegistrationNumber =
                        excluded.InvoiceRegistrationNumber,
                    BankName = excluded.BankName,
                    BankBranchName = excluded.BankBranchName,
                    BankAccountType = excluded.BankAccountType,
                    BankAccountNumber = excluded.BankAccountNumber,
                    BankAccountHolder = excluded.BankAccountHolder;
            ";

        // Each null string property is bound as an empty string, so these columns get "" rather
        // than NULL from this method; a field cleared in the model is stored as "".
        command.Parameters.AddWithValue(
            "$companyName",
            settings.CompanyName ?? "");

        command.Parameters.AddWithValue(
            "$postalCode",
            settings.PostalCode ?? "");

        command.Parameters.AddWithValue(
            "$address",
            settings.Address ?? "");

        command.Parameters.AddWithValue(
            "$address2",
            settings.Address2 ?? "");

        command.Parameters.AddWithValue(
            "$phone",
            settings.Phone ?? "");

        command.Parameters.AddWithValue(
            "$fax",
            settings.Fax ?? "");

        command.Parameters.AddWithValue(
            "$email",
            settings.Email ?? "");

        command.Parameters.AddWithValue(
            "$invoiceRegistrationNumber",
            settings.InvoiceRegistrationNumber ?? "");

        command.Parameters.AddWithValue(
            "$bankName",
            settings.BankName ?? "");

        command.Parameters.AddWithValue(
            "$bankBranchName",
            settings.BankBranchName ?? "");

        command.Parameters.AddWithValue(
            "$bankAccountType",
            settings.BankAccountType ?? "");

        command.Parameters.AddWithValue(
            "$bankAccountNumber",
            settings.BankAccountNumber ?? "");

        command.Parameters.AddWithValue(
            "$bankAccountHolder",
            settings.BankAccountHolder ?? "");

        // The affected-row count is not checked, because the upsert inserts or updates exactly one
        // row whenever it succeeds.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every customer row into new Customer objects. An empty table gives an empty list, not
    /// null.
    /// </summary>
    public static List<Customer> LoadCustomers()
    {
        InitializeDatabase();

        var customers = new List<Customer>();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // Id is the last sort key, so customers with the same company and department names still
        // come back in a fixed order. The column order here must match the ordinals read below.
        command.CommandText = @"
                SELECT
                    Id,
                    CompanyName,
                    DepartmentName,
                    ContactName,
                    Honorific,
                    PostalCode,
                    Address,
                    Phone,
                    Fax,
                    Email,
                    ClosingDay,
                    PaymentTerms,
                    Note
                FROM Customers
                ORDER BY CompanyName, DepartmentName, Id;
            ";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Ordinals 0 to 12 follow the SELECT list; adding or reordering a column in the query
            // means shifting these indexes too. Id is read directly as a 64-bit integer, the other
            // columns through GetString.
            customers.Add(new Customer
            {
                Id =
                    reader.GetInt64(0),

                CompanyName =
                    GetString(
                        reader,
                        1),

                DepartmentName =
                    GetString(
                        reader,
                        2),

                ContactName =
                    GetString(
                        reader,
                        3),

                Honorific =
                    GetString(
                        reader,
                        4),

                PostalCode =
                    GetString(
                        reader,
                        5),

                Address =
                    GetString(
                        reader,
                        6),

                Phone =
                    GetString(
                        reader,
                        7),

                Fax =
                    GetString(
                        reader,
                        8),

                Email =
                    GetString(
                        reader,
                        9),

                ClosingDay =
                    GetString(
                        reader,
                        10),

                PaymentTerms =
                    GetString(
                        reader,
                        11),

                Note =
                    GetString(
                        reader,
                        12)
            });
        }

        return customers;
    }

    /// <summary>
    /// Inserts a customer and returns its new Id; the Id on the passed object is ignored and is not
    /// set by this method.
    /// </summary>
    public static long AddCustomer(Customer customer)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // The command holds two statements. The INSERT returns no rows, so ExecuteScalar yields
        // the first column of the SELECT, which is the rowid of the last insert on this
        // connection. Because the connection was just opened, that row is the one inserted here.
        command.CommandText = @"
                INSERT INTO Customers
                (
                    CompanyName,
                    DepartmentName,
                    ContactName,
                    Honorific,
                    PostalCode,
                    Address,
                    Phone,
                    Fax,
                    Email,
                    ClosingDay,
                    PaymentTerms,
                    Note
                )
                VALUES
                (
                    $companyName,
                    $departmentName,
                    $contactName,
                    $honorific,
                    $postalCode,
                    $address,
                    $phone,
                    $fax,
                    $email,
                    $closingDay,
                    $paymentTerms,
                    $note
                );

                SELECT last_insert_rowid();
            ";

        // The twelve parameters bind the same way as in UpdateCustomer, with null strings replaced
        // by "".
        command.Parameters.AddWithValue(
            "$companyName",
            customer.CompanyName ?? "");

        command.Parameters.AddWithValue(
            "$departmentName",
            customer.DepartmentName ?? "");

        command.Parameters.AddWithValue(
            "$contactName",
            customer.ContactName ?? "");

        command.Parameters.AddWithValue(
            "$honorific",
            customer.Honorific ?? "");

        command.Parameters.AddWithValue(
            "$postalCode",
            customer.PostalCode ?? "");

        command.Parameters.AddWithValue(
            "$address",
            customer.Address ?? "");

        command.Parameters.AddWithValue(
            "$phone",
            customer.Phone ?? "");

        command.Parameters.AddWithValue(
            "$fax",
            customer.Fax ?? "");

        command.Parameters.AddWithValue(
            "$email",
            customer.Email ?? "");

        command.Parameters.AddWithValue(
            "$closingDay",
            customer.ClosingDay ?? "");

        command.Parameters.AddWithValue(
            "$paymentTerms",
            customer.PaymentTerms ?? "");

        command.Parameters.AddWithValue(
            "$note",
            customer.Note ?? "");

        // Convert.ToInt64 turns the scalar SQLite returns into the long Id; for example, if the
        // table's last rowid was 41, this returns 42 unless the table is declared otherwise.
        return Convert.ToInt64(
            command.ExecuteScalar());
    }

    /// <summary>
    /// Overwrites all twelve editable columns of the row whose Id matches customer.Id. If no row
    /// has that Id, the statement changes nothing and no error is raised.
    /// </summary>
    public static void UpdateCustomer(
        Customer customer)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // Every column is set, not just changed ones, so the passed object must carry the full
        // current values; a null property clears the column to "".
        command.CommandText = @"
                UPDATE Customers
                SET
                    CompanyName = $companyName,
                    DepartmentName = $departmentName,
                    ContactName = $contactName,
                    Honorific = $honorific,
                    PostalCode = $postalCode,
                    Address = $address,
                    Phone = $phone,
                    Fax = $fax,
                    Email = $email,
                    ClosingDay = $closingDay,
                    PaymentTerms = $paymentTerms,
                    Note = $note
                WHERE Id = $id;
            ";

        command.Parameters.AddWithValue(
            "$companyName",
            customer.CompanyName ?? "");

        command.Parameters.AddWithValue(
            "$departmentName",
            customer.DepartmentName ?? "");

        command.Parameters.AddWithValue(
            "$contactName",
            customer.ContactName ?? "");

        command.Parameters.AddWithValue(
            "$honorific",
            customer.Honorific ?? "");

        command.Parameters.AddWithValue(
            "$postalCode",
            customer.PostalCode ?? "");

        command.Parameters.AddWithValue(
            "$address",
            customer.Address ?? "");

        command.Parameters.AddWithValue(
            "$phone",
            customer.Phone ?? "");

        command.Parameters.AddWithValue(
            "$fax",
            customer.Fax ?? "");

        command.Parameters.AddWithValue(
            "$email",
            customer.Email ?? "");

        command.Parameters.AddWithValue(
            "$closingDay",
            customer.ClosingDay ?? "");

        command.Parameters.AddWithValue(
            "$paymentTerms",
            customer.PaymentTerms ?? "");

        command.Parameters.AddWithValue(
            "$note",
            customer.Note ?? "");

        command.Parameters.AddWithValue(
            "$id",
            customer.Id);

        // The row count is discarded, so callers get no signal whether a row was updated.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the customer row outright. An unknown Id deletes nothing and throws nothing. Saved
    /// documents keep their own copies of the customer's name and address, written by SaveEstimate.
    /// </summary>
    public static void DeleteCustomer(long id)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
            "DELETE FROM Customers WHERE Id = $id;";

        command.Parameters.AddWithValue(
            "$id",
            id);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every product row into Product objects, sorted by code, then name, then Id as the
    /// final tie-breaker.
    /// </summary>
    public static List<Product> LoadProducts()
    {
        InitializeDatabase();

        var products = new List<Product>();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
                SELECT
                    Id,
                    ProductCode,
                    ProductName,
                    Unit,
                    UnitPrice,
                    TaxRate,
                    Note
                FROM Products
                ORDER BY ProductCode, ProductName, Id;
            ";

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            // UnitPrice and TaxRate are read with GetDecimal at ordinals 4 and 5, the others by
            // GetString; the ordinals must follow the SELECT list above.
            products.Add(new Product
            {
                Id =
                    reader.GetInt64(0),

                ProductCode =
                    GetString(
                        reader,
                        1),

                ProductName =
                    GetString(
                        reader,
                        2),

                Unit =
                    GetString(
                        reader,
                        3),

                UnitPrice =
                    reader.GetDecimal(4),

                TaxRate =
                    reader.GetDecimal(5),

                Note =
                    GetString(
                        reader,
                        6)
            });
        }

        return products;
    }

    /// <summary>
    /// Inserts a product and returns its new Id, using the same two-statement pattern as
    /// AddCustomer.
    /// </summary>
    public static long AddProduct(
        Product product)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
                INSERT INTO Products
                (
                    ProductCode,
                    ProductName,
                    Unit,
                    UnitPrice,
                    TaxRate,
                    Note
                )
                VALUES
                (
                    $productCode,
                    $productName,
                    $unit,
                    $unitPrice,
                    $taxRate,
                    $note
                );

                SELECT last_insert_rowid();
            ";

        command.Parameters.AddWithValue(
            "$productCode",
            product.ProductCode ?? "");

        command.Parameters.AddWithValue(
            "$productName",
            product.ProductName ?? "");

        command.Parameters.AddWithValue(
            "$unit",
            product.Unit ?? "");

        // UnitPrice and TaxRate are value-type decimals, so they are bound as they are, with no
        // null fallback.
        command.Parameters.AddWithValue(
            "$unitPrice",
            product.UnitPrice);

        command.Parameters.AddWithValue(
            "$taxRate",
            product.TaxRate);

        command.Parameters.AddWithValue(
            "$note",
            product.Note ?? "");

        // The SELECT last_insert_rowid() in the same command gives the Id of the row just inserted
        // on this fresh connection.
        return Convert.ToInt64(
            command.ExecuteScalar());
    }

    /// <summary>
    /// Overwrites every editable column of the product whose Id matches product.Id; an unknown Id
    /// updates nothing without an error.
    /// </summary>
    public static void UpdateProduct(
        Product product)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
                UPDATE Products
                SET
                    ProductCode = $productCode,
                    ProductName = $productName,
                    Unit = $unit,
                    UnitPrice = $unitPrice,
                    TaxRate = $taxRate,
                    Note = $note
                WHERE Id = $id;
            ";

        command.Parameters.AddWithValue(
            "$productCode",
            product.ProductCode ?? "");

        command.Parameters.AddWithValue(
            "$productName",
            product.ProductName ?? "");

        command.Parameters.AddWithValue(
            "$unit",
            product.Unit ?? "");

        command.Parameters.AddWithValue(
            "$unitPrice",
            product.UnitPrice);

        command.Parameters.AddWithValue(
            "$taxRate",
            product.TaxRate);

        command.Parameters.AddWithValue(
            "$note",
            product.Note ?? "");

        command.Parameters.AddWithValue(
            "$id",
            product.Id);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the product row by Id. Document lines store their own description, unit, price and
    /// tax rate, copied in by SaveEstimate.
    /// </summary>
    public static void DeleteProduct(
        long id)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText =
            "DELETE FROM Products WHERE Id = $id;";

        command.Parameters.AddWithValue(
            "$id",
            id);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the distinct rates from the TaxRates table that apply on targetDate, in display
    /// order. Despite the method name, it reads no product rows.
    /// </summary>
    public static List<decimal> LoadActiveProductTaxRates(
        DateTime targetDate)
    {
        InitializeDatabase();

        var taxRates = new List<decimal>();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // A rate qualifies when it is active, not null, and targetDate lies inside its window;
        // both ends are inclusive, and a NULL bound leaves that side open. Dates are compared as
        // text, which matches date order only while stored dates use the same yyyy-MM-dd form
        // bound here.
        command.CommandText = @"
                SELECT Rate
                FROM TaxRates
                WHERE IsActive = 1
                  AND Rate IS NOT NULL
                  AND (EffectiveFrom IS NULL OR EffectiveFrom <= $targetDate)
                  AND (EffectiveTo IS NULL OR EffectiveTo >= $targetDate)
                ORDER BY DisplayOrder, Id;
            ";

        // Only the date part is bound, so any time of day on targetDate is dropped. A rate whose
        // EffectiveTo equals that day still applies all day.
        command.Parameters.AddWithValue(
            "$targetDate",
            targetDate.ToString("yyyy-MM-dd"));

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            // GetDecimal converts the stored value to decimal, so a rate stored as an integer or a
            // real number still comes back as a decimal.
            decimal taxRate = reader.GetDecimal(0);

            // Duplicates are dropped, and the first occurrence keeps its place. Decimal equality
            // compares values, so 10 and 10.0 count as the same. For example, rows in display
            // order 10, 8, 10.0 give the list [10, 8].
            if (!taxRates.Contains(taxRate))
            {
                taxRates.Add(taxRate);
            }
        }

        return taxRates;
    }

    /// <summary>
    /// Lists the names of active payment methods only. Methods removed by DeletePaymentMethod stay
    /// in the table with IsActive 0 and are left out here.
    /// </summary>
    public static List<string> LoadPaymentMethods()
    {
        InitializeDatabase();

        var paymentMethods = new List<string>();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // Sorting by DisplayOrder keeps the order set when each method was first added; Id breaks
        // ties between equal positions.
        command.CommandText = @"
                SELECT Name
                FROM PaymentMethods
                WHERE IsActive = 1
                ORDER BY DisplayOrder, Id;
            ";

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            paymentMethods.Add(
                reader.GetString(0));
        }

        return paymentMethods;
    }

    /// <summary>
    /// Adds a payment method, or reactivates one with the same name that was deleted before.
    /// </summary>
    public static void AddPaymentMethod(
        string name)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // INSERT OR IGNORE does nothing when a method with this name is already in the table,
        // active or deleted; the UPDATE below makes a deleted one active again in its old place.
        command.CommandText = @"
                INSERT OR IGNORE INTO PaymentMethods
                    (Name, DisplayOrder, IsActive)
                VALUES
                (
                    $name,
                    (
                        SELECT COALESCE(MAX(DisplayOrder), 0) + 1
                        FROM PaymentMethods
                    ),
                    1
                );
            ";

        // The parameter stays in the command's collection, so the second statement below reuses
        // the same $name binding without adding it again.
        command.Parameters.AddWithValue(
            "$name",
            name);

        // The subquery gives the new method the next position after the largest existing
        // DisplayOrder, counting inactive rows too. For example, with orders 1, 2 and 4 in the
        // table the new row gets 5; on an empty table COALESCE turns NULL into 0 and the first row
        // gets 1.
        command.ExecuteNonQuery();

        // Reassigning CommandText keeps the bound $name, so this UPDATE targets the same name as
        // the insert.
        command.CommandText = @"
                UPDATE PaymentMethods
                SET IsActive = 1
                WHERE Name = $name;
            ";

        // For a freshly inserted row this sets IsActive to the 1 it already has; for an ignored
        // insert of a deleted method it brings the row back.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks the method inactive instead of deleting the row, so its DisplayOrder survives and
    /// AddPaymentMethod can restore it in the same place. An unknown name changes nothing.
    /// </summary>
    public static void DeletePaymentMethod(
        string name)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText = @"
                UPDATE PaymentMethods
                SET IsActive = 0
                WHERE Name = $name;
            ";

        command.Parameters.AddWithValue(
            "$name",
            name);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Proposes the next estimate number for the year of issueDate in the form
    /// EST-&lt;year&gt;-NNNN. The number is not reserved: it is derived from saved rows only, so it
    /// advances only after SaveEstimate stores a document with it.
    /// </summary>
    public static string GetNextEstimateNumber(
        DateTime issueDate)
    {
        InitializeDatabase();

        // The prefix holds only the year, so numbering restarts at 0001 in each new year of
        // issueDate.
        string prefix =
            $"EST-{issueDate.Year}-";

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var command =
            connection.CreateCommand();

        // Only estimates of the same year match. DESC with LIMIT 1 picks the largest number by
        // text order, which agrees with numeric order while every numbered part has the same
        // length; the four-digit padding keeps that true up to 9999.
        command.CommandText = @"
                SELECT DocumentNumber
                FROM Documents
                WHERE DocumentType = 'Estimate'
                  AND DocumentNumber LIKE $prefix
                ORDER BY DocumentNumber DESC
                LIMIT 1;
            ";

        // The trailing % makes LIKE match any suffix after the prefix. The prefix itself holds
        // only letters, digits and hyphens, so it contains no LIKE wildcards.
        command.Parameters.AddWithValue(
            "$prefix",
            prefix + "%");

        object? result =
            command.ExecuteScalar();

        // Stays 1 when no estimate of that year exists, so the first number of a year is
        // EST-<year>-0001.
        int nextNumber = 1;

        // ExecuteScalar returns null when the query finds no row and DBNull when the column value
        // is NULL; either case keeps the default of 1.
        if (result != null &&
            result != DBNull.Value)
        {
            string lastNumber =
                result.ToString() ?? "";

            // LIKE in SQLite ignores ASCII case, so this exact check guards the slice below. A
            // match that does not start with the prefix leaves the number at 1.
            if (lastNumber.StartsWith(prefix))
            {
                string numberPart =
                    lastNumber[prefix.Length..];

                // A suffix that is not a plain integer, such as 0003a, fails to parse and also
                // leaves the number at 1. For example, if the last number is EST-<year>-0007, the
                // suffix 0007 parses to 7 and the result is 8.
                if (int.TryParse(
                    numberPart,
                    out int parsedNumber))
                {
                    nextNumber =
                        parsedNumber + 1;
                }
            }
        }

        // The format "0000" pads to four digits, so 8 becomes 0008; values above 9999 print in
        // full with five or more digits.
        return prefix +
            nextNumber.ToString("0000");
    }

    /// <summary>
    /// Saves an estimate header and its lines in one transaction and returns the new document Id;
    /// if any statement fails, nothing is kept.
    /// </summary>
    public static long SaveEstimate(
        SalesDocument document)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(
                ConnectionString);

        connection.Open();

        // Every command on this connection must be given this transaction, which is why each
        // command below sets its Transaction property before it runs.
        using var transaction =
            connection.BeginTransaction();

        try
        {
            // Declared outside the using block so the Id read from the header insert is still in
            // scope when the detail rows are written.
            long documentId;

            using (var command =
                   connection.CreateCommand())
            {
                command.Transaction =
                    transaction;

                // Besides the document's own fields, the header stores copies of the customer's
                // and the issuer's details. Later edits through UpdateCustomer or
                // SaveCompanySettings therefore change only those tables and leave saved documents
                // as they were. The type is written as the literal 'Estimate', the value that
                // GetNextEstimateNumber filters on.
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
                        'Estimate',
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

                command.Parameters.AddWithValue(
                    "$documentNumber",
                    document.DocumentNumber ?? "");

                // Nullable ids and the due date are bound as DBNull.Value when empty, so those
                // columns get NULL instead of 0 or "".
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

                // Dates are written as yyyy-MM-dd text, the same form that
                // LoadActiveProductTaxRates compares against.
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

                // Subtotal, tax and total are stored as given; nothing here recomputes them from
                // the detail lines.
                command.Parameters.AddWithValue(
                    "$subtotal",
                    document.Subtotal);

                command.Parameters.AddWithValue(
                    "$taxAmount",
                    document.TaxAmount);

                command.Parameters.AddWithValue(
                    "$totalAmount",
                    document.TotalAmount);

                // A document with no status is stored as "Saved".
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

                // One local timestamp, taken once, fills both CreatedAt and UpdatedAt, so a newly
                // saved document shows equal values in both.
                string saveDateTime =
                    DateTime.Now.ToString(
                        "yyyy-MM-dd HH:mm:ss");

                command.Parameters.AddWithValue(
                    "$createdAt",
                    saveDateTime);

                command.Parameters.AddWithValue(
                    "$updatedAt",
                    saveDateTime);

                // The header command ends with SELECT last_insert_rowid(), which gives the new
                // document's Id on this connection; the detail rows use that Id to refer back to
                // it.
                documentId =
                    Convert.ToInt64(
                        command.ExecuteScalar());
            }

            // Line numbers are assigned here, starting at 1 and increasing by one in the order of
            // document.Details. Any line number held on the detail objects is not used. An empty
            // Details list commits the header alone.
            int lineNo = 1;

            foreach (SalesDocumentDetail detail
                     in document.Details)
            {
                // A new command is created for each line, so each insert starts with an empty
                // parameter set.
                using var detailCommand =
                    connection.CreateCommand();

                detailCommand.Transaction =
                    transaction;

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

                detailCommand.Parameters.AddWithValue(
                    "$documentId",
                    documentId);

                detailCommand.Parameters.AddWithValue(
                    "$lineNo",
                    lineNo);

                // A line without a product is stored with a NULL ProductId; its description, unit,
                // price and tax rate are stored on the line itself.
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

                // Amount is taken from the detail as given, not recomputed from quantity times
                // unit price.
                detailCommand.Parameters.AddWithValue(
                    "$amount",
                    detail.Amount);

                detailCommand.Parameters.AddWithValue(
                    "$note",
                    detail.Note ?? "");

                detailCommand.ExecuteNonQuery();

                lineNo++;
            }

            // Only here do the header and all lines become visible together. The document Id is
            // returned after the commit succeeds.
            transaction.Commit();

            return documentId;
        }
        catch
        {
            // Any failure, whether in the header or in any line, undoes every insert made so far,
            // and the original exception is rethrown to the caller.
            transaction.Rollback();
            throw;
        }
    }
}
