/*
 * These are plain data classes for bad debts, recoveries against them, and the per-tax-rate
 * breakdown lines of each. A recovery points to its bad debt through BadDebtRecordId, and each tax
 * detail line points to its parent record by id and is ordered by LineNo. The recovery window sums
 * recovery GrossAmount per bad debt to find the unrecovered balance, and sums detail lines by
 * TaxRate to find per-rate balances for mixed-rate debts.
 */
namespace VelviVex;

public class BadDebtRecord
{
    public long Id { get; set; }
    public long? BookEntryId { get; set; }
    public long? InvoiceDocumentId { get; set; }
    public long? PaymentId { get; set; }
    public DateTime BadDebtDate { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal TaxExcludedAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public string TaxCategory { get; set; } = "";
    /// <summary>
    /// The recovery window treats null, zero or a negative value here as untaxed.
    /// </summary>
    public decimal? TaxRate { get; set; }
    public string Note { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class BadDebtRecoveryRecord
{
    public long Id { get; set; }
    /// <summary>
    /// This is the Id of the BadDebtRecord being recovered, and several recoveries may share one
    /// value.
    /// </summary>
    public long BadDebtRecordId { get; set; }
    public DateTime RecoveryDate { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal TaxExcludedAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public string TaxCategory { get; set; } = "";
    public decimal? TaxRate { get; set; }
    public string Note { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class BadDebtTaxDetail
{
    public long Id { get; set; }
    public long BadDebtRecordId { get; set; }
    /// <summary>
    /// The recovery window numbers lines from 1 in the order they are added.
    /// </summary>
    public int LineNo { get; set; }
    public string TaxCategory { get; set; } = "";
    public decimal? TaxRate { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal TaxExcludedAmount { get; set; }
    public decimal TaxAmount { get; set; }
}

public class BadDebtRecoveryTaxDetail
{
    public long Id { get; set; }
    /// <summary>
    /// This is set to the Id of the parent recovery only after that record has been saved.
    /// </summary>
    public long BadDebtRecoveryRecordId { get; set; }
    public int LineNo { get; set; }
    public string TaxCategory { get; set; } = "";
    public decimal? TaxRate { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal TaxExcludedAmount { get; set; }
    public decimal TaxAmount { get; set; }
}
