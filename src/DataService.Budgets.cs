/*
 * Stores per-year opening balances and per-month budgets in the SQLite tables YearOpeningBalances
 * and Budgets. Each method calls InitializeDatabase first and opens and disposes its own
 * connection, so the methods can be called in any order and no connection is held between calls.
 * Saves use INSERT OR REPLACE, so writing a key that already has a row overwrites that row. Which
 * columns form the key is set by the table definitions.
 */
using Microsoft.Data.Sqlite;

namespace VelviVex;

public static partial class DataService
{
    /// <summary>
    /// Null when no opening balance has been saved for the year; the callers take that as 0.
    /// </summary>
    public static decimal? LoadYearOpeningBalance(int year)
    {
        // Called first in every method here, before any connection is opened.
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var cmd =
            connection.CreateCommand();

        cmd.CommandText =
            """
                SELECT OpeningBalance
                FROM YearOpeningBalances
                WHERE Year = $year;
            """;

        cmd.Parameters.AddWithValue("$year", year);

        object? result =
            cmd.ExecuteScalar();

        // ExecuteScalar gives null when no row matches and DBNull when the column is NULL. Both
        // cases come back as null.
        if (result == null ||
            result == DBNull.Value)
            return null;

        // Convert.ToDecimal accepts whichever numeric type SQLite returns for the stored value.
        return Convert.ToDecimal(result);
    }

    /// <summary>
    /// Inserts the year's row or replaces the one already there.
    /// </summary>
    public static void SaveYearOpeningBalance(int year, decimal openingBalance)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var cmd =
            connection.CreateCommand();

        cmd.CommandText =
            """
                INSERT OR REPLACE INTO YearOpeningBalances
                    (Year, OpeningBalance, UpdatedAt)
                VALUES
                    ($year, $openingBalance, $updatedAt);
            """;

        cmd.Parameters.AddWithValue("$year", year);
        cmd.Parameters.AddWithValue("$openingBalance", openingBalance);
        // UpdatedAt is local time stored as text in year-month-day order, so it sorts as text.
        cmd.Parameters.AddWithValue(
            "$updatedAt",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Month (1-12) to amount for one year, type and item, matched exactly. A month with no row
    /// is absent from the map.
    /// </summary>
    public static Dictionary<int, decimal> LoadBudgets(int year, string type, string item)
    {
        InitializeDatabase();

        var budgets =
            new Dictionary<int, decimal>();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        using var cmd =
            connection.CreateCommand();

        cmd.CommandText =
            """
                SELECT Month, Amount
                FROM Budgets
                WHERE Year = $year
                  AND Type = $type
                  AND Item = $item;
            """;

        cmd.Parameters.AddWithValue("$year", year);
        cmd.Parameters.AddWithValue("$type", type);
        cmd.Parameters.AddWithValue("$item", item);

        using var reader =
            cmd.ExecuteReader();

        while (reader.Read())
        {
            // If two rows share a month, the later one read overwrites the earlier one in the map.
            budgets[reader.GetInt32(0)] =
                reader.GetDecimal(1);
        }

        return budgets;
    }

    /// <summary>
    /// Inserts or replaces each given month's row for the year, type and item in one transaction.
    /// </summary>
    public static void SaveBudgets(
        int year,
        string type,
        string item,
        Dictionary<int, decimal> monthlyAmounts)
    {
        InitializeDatabase();

        using var connection =
            new SqliteConnection(ConnectionString);

        connection.Open();

        // All months are written in one transaction. If a command throws, the transaction is
        // disposed without Commit and rolls back, so either every month is saved or none is.
        using var transaction =
            connection.BeginTransaction();

        // One timestamp for the whole batch, so all months saved together share UpdatedAt.
        var now =
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // Only months present in the map are written, and a month left out keeps its stored row.
        foreach (var pair in monthlyAmounts)
        {
            using var cmd =
                connection.CreateCommand();

            cmd.Transaction = transaction;

            cmd.CommandText =
                """
                    INSERT OR REPLACE INTO Budgets
                        (Year, Type, Item, Month, Amount, UpdatedAt)
                    VALUES
                        ($year, $type, $item, $month, $amount, $updatedAt);
                """;

            cmd.Parameters.AddWithValue("$year", year);
            cmd.Parameters.AddWithValue("$type", type);
            cmd.Parameters.AddWithValue("$item", item);
            cmd.Parameters.AddWithValue("$month", pair.Key);
            cmd.Parameters.AddWithValue("$amount", pair.Value);
            cmd.Parameters.AddWithValue("$updatedAt", now);

            cmd.ExecuteNonQuery();
        }

        transaction.Commit();
    }
}
